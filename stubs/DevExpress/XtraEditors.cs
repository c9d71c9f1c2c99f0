// Replacement of the DevExpress.XtraEditors members that DevExpressHelpers calls, written from its callers on
// Windows Forms: a text editor with a popup form, a lookup editor over a data source, and the editor registry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils.Win;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Drawing;
using DevExpress.XtraEditors.Popup;
using DevExpress.XtraEditors.Registrator;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.Utils.Win
{
    public interface IPopupControl
    {
        Control PopupWindow { get; }
    }
}

namespace DevExpress.XtraEditors.Controls
{
    public enum SearchMode { AutoComplete, AutoFilter }

    public enum PopupCloseMode { Normal, Cancel, Immediate }

    public enum FilterButtonShowMode { Default, Button, SmartTag }

    public class LookUpColumnInfo
    {
        public string FieldName { get; set; } = "";
        public string Caption { get; set; } = "";
        public string FormatString { get; set; } = "";
        public DevExpress.Utils.FormatType FormatType { get; set; }
        public bool Visible { get; set; } = true;
    }
}

namespace DevExpress.XtraEditors.Drawing
{
    public class ButtonEditPainter
    {
    }
}

namespace DevExpress.XtraEditors.ViewInfo
{
    public class PopupBaseEditViewInfo
    {
    }
}

namespace DevExpress.XtraEditors.Registrator
{
    [AttributeUsage(AttributeTargets.Class)]
    public class UserRepositoryItemAttribute : Attribute
    {
        public UserRepositoryItemAttribute(string registerMethodName)
        {
            RegisterMethodName = registerMethodName;
        }

        public string RegisterMethodName { get; }
    }

    public class EditorClassInfo
    {
        public EditorClassInfo(string name, Type editorType, Type propertiesType, Type viewInfoType, ButtonEditPainter painter, bool designTimeVisible, Image image)
        {
            Name = name;
            EditorType = editorType;
            PropertiesType = propertiesType;
        }

        public string Name { get; }
        public Type EditorType { get; }
        public Type PropertiesType { get; }
    }

    public class EditorClassInfoCollection : List<EditorClassInfo>
    {
        public EditorClassInfo this[string name] => Find(i => i.Name == name);
    }

    public class EditorRegistrationInfo
    {
        public static EditorRegistrationInfo Default { get; } = new EditorRegistrationInfo();

        EditorRegistrationInfo()
        {
            Editors.Add(new EditorClassInfo("LookUpEdit", typeof(LookUpEdit), typeof(RepositoryItemLookUpEdit), null, null, true, null));
        }

        public EditorClassInfoCollection Editors { get; } = new EditorClassInfoCollection();
    }
}

namespace DevExpress.XtraEditors.Repository
{
    public class RepositoryItem
    {
        public virtual string EditorTypeName => "";
    }

    public class RepositoryItemPopupBase : RepositoryItem
    {
        public override string EditorTypeName => "PopupBaseEdit";
    }

    public class RepositoryItemLookUpEdit : RepositoryItemPopupBase
    {
        public override string EditorTypeName => "LookUpEdit";
        public object DataSource { get; set; }
        public string DisplayMember { get; set; } = "";
        public string ValueMember { get; set; } = "";
        public SearchMode SearchMode { get; set; }
    }
}

namespace DevExpress.XtraEditors.Popup
{
    /// <summary>The popup of an editor, shown under it</summary>
    public class PopupBaseForm : Form
    {
        public PopupBaseForm(PopupBaseEdit ownerEdit)
        {
            OwnerEdit = ownerEdit;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
        }

        public PopupBaseEdit OwnerEdit { get; }

        public virtual object ResultValue => OwnerEdit.EditValue;

        protected virtual Size CalcFormSizeCore() => new Size(OwnerEdit.Width, 150);

        internal Size CalcFormSize() => CalcFormSizeCore();

        public virtual void ClosePopup() => OwnerEdit.ClosePopup(PopupCloseMode.Normal);

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                OwnerEdit.ClosePopup(PopupCloseMode.Cancel);
            }
        }
    }

    /// <summary>The list of rows that a LookUpEdit shows</summary>
    public class LookUpPopupForm : PopupBaseForm
    {
        readonly LookUpEdit m_edit;

        public LookUpPopupForm(LookUpEdit ownerEdit) : base(ownerEdit)
        {
            m_edit = ownerEdit;
            List.Dock = DockStyle.Fill;
            List.MouseClick += (s, e) =>
            {
                OnClick(e);
                ClosePopup();
            };
            Controls.Add(List);
        }

        public ListBox List { get; } = new ListBox();

        public override object ResultValue => List.SelectedItem == null ? m_edit.EditValue : m_edit.ValueOf(List.SelectedItem);

        internal void Fill(string filter)
        {
            List.Items.Clear();
            foreach (object row in m_edit.Rows())
            {
                if (filter.Length == 0 || m_edit.DisplayOf(row).IndexOf(filter, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    List.Items.Add(row);
                }
            }
            List.DisplayMember = m_edit.Properties.DisplayMember;
            List.SelectedIndex = List.Items.Count > 0 ? 0 : -1;
        }
    }
}

namespace DevExpress.XtraEditors
{
    /// <summary>A text editor with a popup</summary>
    public class PopupBaseEdit : TextBox, IPopupControl
    {
        RepositoryItem m_properties;
        PopupBaseForm m_popupForm;

        public event EventHandler EditValueChanged;
        public event EventHandler Popup;

        public virtual string EditorTypeName => "PopupBaseEdit";

        /// <summary>Created from the repository item type registered under EditorTypeName</summary>
        public RepositoryItem Properties
        {
            get
            {
                if (m_properties == null)
                {
                    EditorClassInfo info = EditorRegistrationInfo.Default.Editors[EditorTypeName];
                    m_properties = info == null ? new RepositoryItemPopupBase() : (RepositoryItem)Activator.CreateInstance(info.PropertiesType);
                }
                return m_properties;
            }
        }

        public virtual object EditValue
        {
            get { return Text; }
            set { Text = Convert.ToString(value); }
        }

        public bool IsPopupOpen { get; private set; }

        public Control PopupWindow => m_popupForm;

        protected void RaiseEditValueChanged() => EditValueChanged?.Invoke(this, EventArgs.Empty);

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            OnEditTextChanged();
        }

        protected virtual void OnEditTextChanged() => RaiseEditValueChanged();

        protected virtual PopupBaseForm CreatePopupForm() => new PopupBaseForm(this);

        public void ShowPopup()
        {
            if (IsPopupOpen)
                return;
            m_popupForm = CreatePopupForm();
            m_popupForm.Size = m_popupForm.CalcFormSize();
            m_popupForm.Location = PointToScreen(new Point(0, Height));
            m_popupForm.Show(FindForm());
            FindForm()?.Activate();
            Focus();
            IsPopupOpen = true;
            OnPopupShown();
            Popup?.Invoke(this, EventArgs.Empty);
        }

        public void ClosePopup() => ClosePopup(PopupCloseMode.Normal);

        internal void ClosePopup(PopupCloseMode closeMode)
        {
            if (!IsPopupOpen)
                return;
            IsPopupOpen = false;
            m_popupForm.Hide();
            if (closeMode == PopupCloseMode.Normal)
            {
                EditValue = m_popupForm.ResultValue;
            }
            OnPopupClosed(closeMode);
        }

        protected virtual void OnPopupShown()
        {
        }

        protected virtual void OnPopupClosed(PopupCloseMode closeMode)
        {
        }

        protected virtual void OnMouseDownClosePopup() => ClosePopup(PopupCloseMode.Normal);

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (IsPopupOpen)
                OnMouseDownClosePopup();
            base.OnMouseDown(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
                ClosePopup(PopupCloseMode.Cancel);
        }
    }

    /// <summary>A popup list over Properties.DataSource; EditValue is the ValueMember of the chosen row</summary>
    public class LookUpEdit : PopupBaseEdit
    {
        object m_value;
        bool m_updating;

        public override string EditorTypeName => "LookUpEdit";

        public new RepositoryItemLookUpEdit Properties => (RepositoryItemLookUpEdit)base.Properties;

        public override object EditValue
        {
            get { return m_value; }
            set
            {
                object row = FindRow(value);
                m_value = value;
                m_updating = true;
                Text = row == null ? Convert.ToString(value) : DisplayOf(row);
                m_updating = false;
                RaiseEditValueChanged();
            }
        }

        public object GetSelectedDataRow() => FindRow(m_value);

        internal IEnumerable Rows()
        {
            object source = Properties.DataSource is IListSource listSource ? listSource.GetList() : Properties.DataSource;
            return source as IEnumerable ?? new object[0];
        }

        static object Member(object row, string member) => member.Length == 0 ? row : TypeDescriptor.GetProperties(row)[member]?.GetValue(row);

        internal object ValueOf(object row) => Member(row, Properties.ValueMember);

        internal string DisplayOf(object row) => Convert.ToString(Member(row, Properties.DisplayMember));

        object FindRow(object value)
        {
            foreach (object row in Rows())
            {
                if (Equals(ValueOf(row), value))
                    return row;
            }
            return null;
        }

        protected override PopupBaseForm CreatePopupForm()
        {
            var form = new LookUpPopupForm(this);
            form.Fill(Properties.SearchMode == SearchMode.AutoFilter ? Text : "");
            return form;
        }

        protected override void OnEditTextChanged()
        {
            if (m_updating || Text.Length == 0)
                return;
            if (Properties.SearchMode == SearchMode.AutoFilter)
            {
                (PopupWindow as LookUpPopupForm)?.Fill(Text);
                return;
            }
            foreach (object row in Rows())
            {
                string display = DisplayOf(row);
                if (display.StartsWith(Text, StringComparison.OrdinalIgnoreCase))
                {
                    int typed = Text.Length;
                    EditValue = ValueOf(row);
                    Select(typed, display.Length - typed);
                    return;
                }
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            var list = (PopupWindow as LookUpPopupForm)?.List;
            if (!IsPopupOpen || list == null)
                return;
            if (e.KeyCode == Keys.Enter)
                ClosePopup();
            else if (e.KeyCode == Keys.Down && list.SelectedIndex < list.Items.Count - 1)
                list.SelectedIndex++;
            else if (e.KeyCode == Keys.Up && list.SelectedIndex > 0)
                list.SelectedIndex--;
        }
    }
}
