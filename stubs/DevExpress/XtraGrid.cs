// Replacement of the DevExpress.XtraGrid members that DevExpressHelpers calls, written from its callers on
// Windows Forms: a grid control showing its main view's rows, filtered with System.Data's expression filter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace DevExpress.Utils
{
    public enum FormatType { None, Numeric, DateTime, Custom }

    public class FormatInfo
    {
        public string FormatString { get; set; } = "";
        public FormatType FormatType { get; set; }

        public string Format(object value)
        {
            if (FormatType == FormatType.None || FormatString.Length == 0)
                return Convert.ToString(value);
            if (FormatString.Contains("{0"))
                return string.Format(FormatString, value);
            return value is IFormattable formattable ? formattable.ToString(FormatString, null) : Convert.ToString(value);
        }
    }
}

namespace DevExpress.XtraGrid
{
    /// <summary>A grid that shows the rows of its MainView</summary>
    public class GridControl : DataGridView
    {
        object m_dataSource;
        BaseView m_mainView;

        public GridControl()
        {
            ReadOnly = true;
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
            RowHeadersVisible = false;
            AutoGenerateColumns = false;
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            MultiSelect = false;
        }

        public new object DataSource
        {
            get { return m_dataSource; }
            set
            {
                m_dataSource = value;
                m_mainView?.RefreshData();
            }
        }

        public BaseView MainView
        {
            get { return m_mainView; }
            set
            {
                m_mainView = value;
                m_mainView.GridControl = this;
            }
        }

        public List<BaseView> ViewCollection { get; } = new List<BaseView>();

        internal void Show(DataView rows, IEnumerable<GridColumn> columns)
        {
            Columns.Clear();
            foreach (GridColumn column in columns.Where(c => c.Visible).OrderBy(c => c.VisibleIndex))
                Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = column.FieldName, HeaderText = column.Caption, Name = column.FieldName });
            base.DataSource = rows;
            ClearSelection();
            if (Rows.Count > 0)
                Rows[0].Selected = true;
        }
    }
}

namespace DevExpress.XtraGrid.Columns
{
    public class GridColumn
    {
        public string Caption { get; set; } = "";
        public string FieldName { get; set; } = "";
        public DevExpress.Utils.FormatInfo DisplayFormat { get; } = new DevExpress.Utils.FormatInfo();
        // a column is shown while its VisibleIndex is 0 or more
        public bool Visible { get { return VisibleIndex >= 0; } set { VisibleIndex = value ? Math.Max(VisibleIndex, 0) : -1; } }
        public int VisibleIndex { get; set; }
    }

    public class GridColumnCollection : Collection<GridColumn>
    {
        readonly BaseView m_view;

        internal GridColumnCollection(BaseView view)
        {
            m_view = view;
        }

        protected override void InsertItem(int index, GridColumn item)
        {
            base.InsertItem(index, item);
            m_view.RefreshData();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            m_view.RefreshData();
        }
    }
}

namespace DevExpress.XtraGrid.Views.Base
{
    public enum ShowFilterPanelMode { Default, ShowAlways, Never }

    /// <summary>The rows of the grid's DataSource that pass ActiveFilterString, as strings in a DataView</summary>
    public class BaseView
    {
        const string RowIndex = "__row";
        GridControl m_gridControl;
        string m_filter = "";
        readonly List<object> m_rows = new List<object>();
        DataView m_view;

        public BaseView()
        {
            Columns = new GridColumnCollection(this);
        }

        public GridColumnCollection Columns { get; }

        public GridControl GridControl
        {
            get { return m_gridControl; }
            set
            {
                m_gridControl = value;
                RefreshData();
            }
        }

        public string ActiveFilterString
        {
            get { return m_filter; }
            set
            {
                m_filter = value ?? "";
                RefreshData();
            }
        }

        public int RowCount => m_view == null ? 0 : m_view.Count;

        /// <summary>
        /// An invalid handle throws here. DevExpress GridView.GetRow returns null for an invalid
        /// row handle.
        /// </summary>
        public object GetRow(int rowHandle) => m_rows[(int)m_view[rowHandle][RowIndex]];

        public object GetRowCellValue(int rowHandle, GridColumn column) => Value(GetRow(rowHandle), column.FieldName);

        public int[] GetSelectedRows() => m_gridControl.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index).OrderBy(i => i).ToArray();

        static object Value(object row, string field) => TypeDescriptor.GetProperties(row)[field]?.GetValue(row);

        internal void RefreshData()
        {
            if (m_gridControl == null)
                return;
            m_rows.Clear();
            object source = m_gridControl.DataSource is IListSource listSource ? listSource.GetList() : m_gridControl.DataSource;
            if (source is IEnumerable rows)
                m_rows.AddRange(rows.Cast<object>());

            IEnumerable<GridColumn> columns = Columns;
            if (Columns.Count == 0 && m_rows.Count > 0)
                columns = TypeDescriptor.GetProperties(m_rows[0]).Cast<PropertyDescriptor>().Select((p, i) => new GridColumn { Caption = p.Name, FieldName = p.Name, VisibleIndex = i }).ToList();

            var table = new DataTable();
            table.Columns.Add(RowIndex, typeof(int));
            foreach (GridColumn column in columns)
                table.Columns.Add(column.FieldName, typeof(string));
            for (int i = 0; i < m_rows.Count; i++)
                table.Rows.Add(new object[] { i }.Concat(columns.Select(c => c.DisplayFormat.Format(Value(m_rows[i], c.FieldName)))).ToArray());
            // Filters with System.Data RowFilter syntax over the formatted strings, not DevExpress
            // criteria syntax over the raw values.
            m_view = new DataView(table) { RowFilter = m_filter };
            m_gridControl.Show(m_view, columns);
        }
    }
}

namespace DevExpress.XtraGrid.Views.Grid
{
    public enum GridMultiSelectMode { RowSelect, CellSelect }

    public enum DrawFocusRectStyle { None, CellFocus, RowFocus }

    public class RowClickEventArgs : MouseEventArgs
    {
        public RowClickEventArgs(MouseEventArgs e, int rowHandle) : base(e.Button, e.Clicks, e.X, e.Y, e.Delta)
        {
            RowHandle = rowHandle;
        }

        public int RowHandle { get; }
    }

    public delegate void RowClickEventHandler(object sender, RowClickEventArgs e);

    public class GridOptionsView
    {
        public ShowFilterPanelMode ShowFilterPanelMode { get; set; }
        public bool ShowGroupPanel { get; set; } = true;
        public FilterButtonShowMode HeaderFilterButtonShowMode { get; set; }
    }

    public class GridOptionsBehavior
    {
        public bool Editable { get; set; } = true;
    }

    public class GridOptionsSelection
    {
        public bool EnableAppearanceFocusedCell { get; set; } = true;
        public GridMultiSelectMode MultiSelectMode { get; set; }
    }

    public class GridOptionsDetail
    {
        public bool EnableMasterViewMode { get; set; } = true;
    }

    public class GridOptionsCustomization
    {
        public bool AllowFilter { get; set; } = true;
    }

    public class GridView : BaseView
    {
        public event RowClickEventHandler RowClick;

        public GridOptionsView OptionsView { get; } = new GridOptionsView();
        public GridOptionsBehavior OptionsBehavior { get; } = new GridOptionsBehavior();
        public GridOptionsSelection OptionsSelection { get; } = new GridOptionsSelection();
        public GridOptionsDetail OptionsDetail { get; } = new GridOptionsDetail();
        public GridOptionsCustomization OptionsCustomization { get; } = new GridOptionsCustomization();
        public DrawFocusRectStyle FocusRectStyle { get; set; }

        public new GridControl GridControl
        {
            get { return base.GridControl; }
            set
            {
                base.GridControl = value;
                value.CellMouseClick += (s, e) =>
                {
                    if (e.RowIndex < 0)
                        return;
                    value.ClearSelection();
                    value.Rows[e.RowIndex].Selected = true;
                    RowClick?.Invoke(this, new RowClickEventArgs(e, e.RowIndex));
                };
            }
        }
    }
}
