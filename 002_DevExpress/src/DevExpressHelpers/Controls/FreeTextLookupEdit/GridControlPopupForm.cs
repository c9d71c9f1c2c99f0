using DevExpress.XtraEditors.Popup;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;

namespace DevExpressHelpers.Controls.FreeTextLookupEdit
{
    [DesignerCategory("")]
    public class GridControlPopupForm : PopupBaseForm
    {
        FreeTextLookupEdit _popupEdit;

        public GridControl GridControl { get; private set; }
        public GridView GridView { get; private set; }

        public GridControlPopupForm(FreeTextLookupEdit ownerEdit)
            : base(ownerEdit)
        {
            _popupEdit = ownerEdit;
            AddGridControl();

            // The subscription is removed in Dispose, so the editor keeps no reference to a
            // disposed form.
            _popupEdit.EditValueChanged += _popupEdit_EditValueChanged;
        }

        /// <summary>
        /// Rebuilds the row filter on every edit. Each column gets a "contains" test on the current
        /// text, and the tests are combined with OR.
        /// </summary>
        void _popupEdit_EditValueChanged(object sender, EventArgs e)
        {
            List<string> filters = new List<string>();
            // Single quotes are doubled so the text stays inside the string literal. For example,
            // "O'Neil" with FilterColumns ["Name", "City"] gives "[Name] LIKE '%O''Neil%' OR
            // [City] LIKE '%O''Neil%'". A null EditValue becomes "", which gives "%%" patterns.
            string value = Convert.ToString(_popupEdit.EditValue).Replace("'", "''");
            if (_popupEdit.FilterColumns != null &&
                _popupEdit.FilterColumns.Count > 0)
            {
                foreach (string column in _popupEdit.FilterColumns)
                {
                    filters.Add(string.Format("[{0}] LIKE '%{1}%'", column, value));
                }
            }
            else
            {
                // With no FilterColumns, every grid column is searched, hidden ones included. With
                // no columns at all, the filter string is empty.
                foreach (GridColumn column in GridView.Columns)
                {
                    filters.Add(string.Format("[{0}] LIKE '%{1}%'", column.FieldName, value));
                }
            }

            GridView.ActiveFilterString = string.Join(" OR ", filters);
        }

        private void AddGridControl()
        {
            GridControl = new GridControl();
            GridView = new GridView();

            //
            // GridControl
            //
            GridControl.Dock = DockStyle.Fill;
            GridControl.ViewCollection.Add(GridView);
            GridControl.BindingContext = new BindingContext();
            GridControl.MainView = GridView;
            GridControl.ViewCollection.AddRange(new BaseView[] { GridView });
            GridView.GridControl = GridControl;
            Controls.Add(GridControl);

            //
            //GridView
            //
            GridView.OptionsView.ShowFilterPanelMode = DevExpress.XtraGrid.Views.Base.ShowFilterPanelMode.Never;
            GridView.OptionsView.ShowGroupPanel = false;
            GridView.OptionsView.HeaderFilterButtonShowMode = DevExpress.XtraEditors.Controls.FilterButtonShowMode.Default;
            GridView.OptionsBehavior.Editable = false;
            GridView.OptionsSelection.EnableAppearanceFocusedCell = false;
            GridView.OptionsSelection.MultiSelectMode = GridMultiSelectMode.RowSelect;
            GridView.FocusRectStyle = DrawFocusRectStyle.CellFocus;
            GridView.OptionsDetail.EnableMasterViewMode = false;
            GridView.OptionsCustomization.AllowFilter = true;
            GridView.RowClick += GridView_RowClick;
        }

        private void GridView_RowClick(object sender, RowClickEventArgs e)
        {
            HandleGridRowSelected();
        }

        void simpleButton_Click(object sender, EventArgs e)
        {
            ClosePopup();
        }

        public override object ResultValue
        {
            get
            {
                // The popup's result is the editor's own text, so free text that matches no row is
                // kept when the popup closes.
                return _popupEdit.Text;
            }
        }

        protected override Size CalcFormSizeCore()
        {
            // Width always follows the editor, so only PopupSize.Height is used.
            return new Size(_popupEdit.Width, _popupEdit.PopupSize.Height);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            if (isUpKeyPressed(e.KeyCode) &&
                isGridFirstRowSelected())
            {
                SetFocusOnEdit();
                return;
            }

            if (isEnterKeyPressed(e.KeyCode))
            {
                HandleGridRowSelected();
            }
        }

        bool isEnterKeyPressed(Keys keyCode)
        {
            return keyCode == Keys.Enter;
        }

        bool isUpKeyPressed(Keys keyCode)
        {
            return keyCode == Keys.Up;
        }

        bool isGridFirstRowSelected()
        {
            // The length is checked first because indexing an empty selection array would throw.
            return GridView.GetSelectedRows().Length > 0 && GridView.GetSelectedRows()[0] == 0;
        }

        void SetFocusOnEdit()
        {
            _popupEdit.Focus();
        }

        void HandleGridRowSelected()
        {
            // Nothing happens when no row is selected, for both Enter and a click.
            if (GridView.GetSelectedRows().Length > 0)
            {
                // The row is read before the text is set. Setting the editor text can re-run the
                // filter through EditValueChanged, which can change what the selected row handle
                // refers to.
                SetSelectedItemFromSelectedRow();
                SetPopupEditTextFromSelectedRow();
                _popupEdit.SetCursorAtTheEnd();

                if (_popupEdit.IsPopupOpen)
                {
                    ClosePopup();
                }

                // Raised last, so handlers see the final SelectedItem and text and a closed popup.
                _popupEdit.TriggerItemSelected();
            }
        }

        void SetSelectedItemFromSelectedRow()
        {
            _popupEdit.SelectedItem = GridView.GetRow(GridView.GetSelectedRows()[0]);
        }

        void SetPopupEditTextFromSelectedRow()
        {
            GridColumn column = GetGridColumnForField(_popupEdit.MemberName);

            // If MemberName matches no column's FieldName, the editor text is left as typed.
            if (column != null)
            {
                _popupEdit.Text = Convert.ToString(GridView.GetRowCellValue(GridView.GetSelectedRows()[0], column));
            }
        }

        GridColumn GetGridColumnForField(string fieldName)
        {
            // Takes the first column whose FieldName matches exactly, with a case-sensitive
            // comparison.
            return GridView.Columns.FirstOrDefault(x => x.FieldName == fieldName);
        }

        internal bool GridViewRowsAvailable()
        {
            return GridView.RowCount > 0;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (_popupEdit != null)
            {
                _popupEdit.EditValueChanged -= _popupEdit_EditValueChanged;
                _popupEdit = null;
            }
        }
    }
}
