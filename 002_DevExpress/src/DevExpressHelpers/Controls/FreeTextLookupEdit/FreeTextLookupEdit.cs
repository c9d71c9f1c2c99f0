using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Registrator;
using DevExpress.XtraEditors.ViewInfo;
using DevExpress.XtraEditors.Repository;
using System;
using System.Collections.Generic;
using System.Drawing;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraEditors.Popup;
using System.Windows.Forms;
using System.ComponentModel;
using DevExpress.XtraGrid;

namespace DevExpressHelpers.Controls.FreeTextLookupEdit
{
    [DesignerCategory("")]
    public class FreeTextLookupEdit : DevExpress.XtraEditors.PopupBaseEdit
    {
        bool _isPopupOpen;
        GridControlPopupForm _popupForm;
        object _dataSource;
        List<LookUpColumnInfo> _lookUpColumns;

        public event EventHandler ItemSelected;
        public object SelectedItem { get; set; }
        public GridControl PopupGridControl { get { return _popupForm.GridControl; } }
        public GridView PopupGridView { get { return _popupForm.GridView; } }
        public string MemberName { get; set; }
        public object DataSource
        {
            get
            {
                return _dataSource;
            }
            set
            {
                _dataSource = value;
                // The grid gets the new source at once if a form exists. Otherwise newPopupForm
                // picks it up from DataSource later.
                if (_popupForm != null)
                {
                    _popupForm.GridControl.DataSource = _dataSource;
                }
            }
        }
        public List<LookUpColumnInfo> LookUpColumns
        {
            get
            {
                return _lookUpColumns;
            }
            set
            {
                _lookUpColumns = value;
                // Assigning the list rebuilds the grid columns. Assigning null returns early in
                // FillColumns and leaves the existing columns in place.
                FillColumns();
            }
        }

        public Size PopupSize { get; set; } = new Size(400, 200);
        public List<string> FilterColumns { get; set; } = new List<string>();
        public bool OpenPopupOnEnter { get; set; }

        /// <summary>
        /// Registration runs once, before the first instance is built. Properties below casts with
        /// "as", so it returns null if the base repository item is not of this type.
        /// </summary>
        static FreeTextLookupEdit()
        {
            RepositoryItemFreeTextLookupEdit.Register();
        }

        public FreeTextLookupEdit()
            : base()
        {
            // The popup form is created eagerly so that PopupGridControl, PopupGridView and the
            // key handlers can use _popupForm right after construction.
            newPopupForm();
        }
        public override string EditorTypeName
        {
            get { return "FreeTextLookupEdit"; }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public new RepositoryItemFreeTextLookupEdit Properties { get { return base.Properties as RepositoryItemFreeTextLookupEdit; } }

        #region popup form

        protected override DevExpress.XtraEditors.Popup.PopupBaseForm CreatePopupForm()
        {
            // A disposed form is replaced. The new grid has no columns, so FillColumns must run
            // again after newPopupForm.
            if ((_popupForm == null) || _popupForm.IsDisposed)
            {
                newPopupForm();
                FillColumns();
            }
            return _popupForm as GridControlPopupForm;
        }

        void newPopupForm()
        {
            _popupForm = new GridControlPopupForm(this);
            _popupForm.GridControl.DataSource = DataSource;
        }

        /// <summary>
        /// Empty override, so the base handling for this event does not run.
        /// </summary>
        protected override void OnMouseDownClosePopup()
        {
        }

        #endregion popup form

        #region event overrides

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);

            // Typing opens the popup only when there is text and the grid reports at least one
            // row. A search with no matches therefore leaves the popup closed.
            if (Text.Length > 0 &&
                !_isPopupOpen &&
                _popupForm.GridViewRowsAvailable())
            {
                ShowPopup();
            }
        }

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);

            if (!_isPopupOpen && OpenPopupOnEnter)
            {
                ShowPopup();
            }

            SetCursorAtTheEnd();
        }

        protected override void OnPopupClosed(PopupCloseMode closeMode)
        {
            base.OnPopupClosed(closeMode);

            _isPopupOpen = false;
        }

        protected override void OnPopupShown()
        {
            base.OnPopupShown();

            _isPopupOpen = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Up or Down typed in the editor moves focus into the grid, opening the popup first if
            // needed. GridControlPopupForm.OnKeyDown sends focus back on Up from the first row.
            if (IsNavigationKeyPressed(e.KeyCode) &&
                !IsGridFocussed())
            {
                if (!_isPopupOpen)
                {
                    ShowPopup();
                }

                SetFocusOnGrid();
            }
        }

        bool IsNavigationKeyPressed(Keys keyCode)
        {
            return keyCode == Keys.Down || keyCode == Keys.Up;
        }

        bool IsGridFocussed()
        {
            return _popupForm.GridControl.Focused;
        }

        void SetFocusOnGrid()
        {
            _popupForm.GridControl.Focus();
        }

        #endregion event overrides

        #region public helpers

        internal void SetCursorAtTheEnd()
        {
            // The caret is placed after the last character with nothing selected, so further
            // typing appends rather than replacing the text.
            DeselectAll();
            SelectionLength = 0;
            SelectionStart = Text.Length;
        }

        internal void TriggerItemSelected()
        {
            // Handlers receive null EventArgs and must read SelectedItem instead of the event
            // arguments.
            ItemSelected?.Invoke(this, null);
        }

        #endregion public helpers

        #region dispose
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        #endregion dispose

        void FillColumns()
        {
            if (LookUpColumns == null)
                return;
            PopupGridView.Columns.Clear();
            int index = 0;
            foreach (LookUpColumnInfo item in LookUpColumns)
            {
                GridColumn column = new GridColumn();
                column.Caption = item.Caption;
                column.FieldName = item.FieldName;
                column.DisplayFormat.FormatString = item.FormatString;
                column.DisplayFormat.FormatType = item.FormatType;                
                column.Visible = item.Visible;
                // Visible columns are numbered consecutively and hidden ones get -1. For example,
                // Visible flags [true, false, true] give indexes 0, -1, 1.
                column.VisibleIndex = item.Visible ? index++ : -1;
                PopupGridView.Columns.Add(column);
            }
        }
    }
}
