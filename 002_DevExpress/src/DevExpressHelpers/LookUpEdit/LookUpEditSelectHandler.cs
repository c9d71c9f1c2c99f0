using DevExpress.Utils.Win;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using System;
using System.Windows.Forms;

namespace DevExpressHelpers.LookUpEdit
{
    /// <summary>
    /// Reports the selected data row through OnItemSelected on Return, on a popup click and on
    /// leaving the editor. While the user types it filters and opens the popup; after a choice it
    /// switches to autocomplete.
    /// </summary>
    public class LookUpEditSelectHandler
    {
        bool explicitSelectCalled = false;

        public LookUpEditSelectHandler(DevExpress.XtraEditors.LookUpEdit lookUpEdit)
        {
            this.LookUpEdit = lookUpEdit;
            // Pushes the bound value on every edit value change rather than only on validation.
            this.LookUpEdit.DataBindings.DefaultDataSourceUpdateMode = DataSourceUpdateMode.OnPropertyChanged;
            this.LookUpEdit.KeyUp += new KeyEventHandler(LookUpEdit_KeyUp);
            this.LookUpEdit.EditValueChanged += new EventHandler(LookUpEdit_EditValueChanged);
            this.LookUpEdit.Popup += new EventHandler(LookUpEdit_Popup);
            this.LookUpEdit.Leave += new EventHandler(LookUpEdit_Leave);
        }

        public DevExpress.XtraEditors.LookUpEdit LookUpEdit { get; private set; }
        void LookUpEdit_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                ExplicitSelect();
                // Called directly so the flag set just above is handled at once. The handler
                // ignores its sender and arguments, so null is accepted.
                LookUpEdit_EditValueChanged(this, null);
            }
        }

        void LookUpEdit_EditValueChanged(object sender, EventArgs e)
        {
            if (explicitSelectCalled)
            {
                explicitSelectCalled = false;
                ThrowOnItemSelected();
                MoveCursorToEndOfText();
                ShowPopupWhenTyping(false);
            }
            else if ((LookUpEdit.Text.Length <= 5) ||
                (LookUpEdit.Text.Length <= 5 && LookUpEdit.SelectionStart <= 5))
            {
                // Text of up to five characters opens the filtered popup.
                ShowPopupWhenTyping(true);
            }
        }

        void LookUpEdit_Popup(object sender, EventArgs e)
        {
            IPopupControl popupControl = sender as IPopupControl;
            // Removing before adding keeps one click handler however often the popup opens.
            popupControl.PopupWindow.Click -= LookUpEditPopupWindow_Click;
            popupControl.PopupWindow.Click += LookUpEditPopupWindow_Click;
        }

        void LookUpEditPopupWindow_Click(object sender, EventArgs e)
        {
            ExplicitSelect();
        }

        void LookUpEdit_Leave(object sender, EventArgs e)
        {
            ThrowOnItemSelected();
        }

        void ThrowOnItemSelected()
        {
            object selectedItem = LookUpEdit.GetSelectedDataRow();
            OnItemSelected?.Invoke(this, selectedItem);
        }
        public event EventHandler<object> OnItemSelected;

        void ExplicitSelect()
        {
            explicitSelectCalled = true;
        }

        void MoveCursorToEndOfText()
        {
            this.LookUpEdit.SelectionStart = this.LookUpEdit.Text.Length;
        }
        
        void ShowPopupWhenTyping(bool on)
        {
            // AutoFilter narrows the list while typing. AutoComplete after a choice stops the
            // chosen text from being refiltered.
            this.LookUpEdit.Properties.SearchMode = on ? SearchMode.AutoFilter : SearchMode.AutoComplete;
            if (on)
                this.LookUpEdit.ShowPopup();
        }

    }
}
