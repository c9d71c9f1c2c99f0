using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;
using DevExpressHelpers;
using DevExpressHelpers.Controls.FreeTextLookupEdit;
using DevExpressHelpers.LookUpEdit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DevExpressHelpers.Tests
{
    public class Customer
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string City { get; set; }
    }

    public static class Ui
    {
        /// <summary>
        /// O'Brien holds an apostrophe, so the filter tests below must cope with a quote in the
        /// search text.
        /// </summary>
        public static readonly List<Customer> Customers = new List<Customer>
        {
            new Customer { Id = 1, Name = "Jan", City = "Utrecht" },
            new Customer { Id = 2, Name = "O'Brien", City = "Dublin" },
            new Customer { Id = 3, Name = "Bakker", City = "Amsterdam" },
        };

        /// <summary>
        /// Showing the form and pumping messages creates the handles that focus, key handling and
        /// popups need.
        /// </summary>
        public static T Show<T>(T control) where T : Control
        {
            var form = new Form();
            form.Controls.Add(control);
            form.Show();
            Application.DoEvents();
            return control;
        }

        // the key and focus events a user's typing raises
        public static void Raise(Control control, string method, EventArgs e) =>
            control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null).Invoke(control, new object[] { e });

        public static void Key(Control control, Keys key) => Raise(control, "OnKeyDown", new KeyEventArgs(key));
    }

    public class FreeTextLookupEditTests
    {
        /// <summary>
        /// Uses the shared Customers list unless a list is given.
        /// </summary>
        static FreeTextLookupEdit NewEdit(List<Customer> customers = null) => Ui.Show(new FreeTextLookupEdit
        {
            DataSource = customers ?? Ui.Customers,
            MemberName = "Name",
            LookUpColumns = new List<LookUpColumnInfo>
            {
                new LookUpColumnInfo { FieldName = "Name", Caption = "Naam" },
                new LookUpColumnInfo { FieldName = "City", Caption = "Plaats" },
            },
        });

        [Fact]
        public void TypingFiltersThePopupGrid()
        {
            FreeTextLookupEdit edit = NewEdit();
            // "dam" matches only Amsterdam, in City, so the filter covers every lookup column, not
            // only MemberName.
            edit.Text = "dam";
            Assert.Equal(1, edit.PopupGridView.RowCount);
            Assert.Same(Ui.Customers[2], edit.PopupGridView.GetRow(0));
            // An apostrophe in the typed text must still match O'Brien.
            edit.Text = "o'b";
            Assert.Equal(1, edit.PopupGridView.RowCount);
            Assert.Same(Ui.Customers[1], edit.PopupGridView.GetRow(0));

            // Once FilterColumns is City only, names no longer match. "UTRECHT" still matches, so
            // the comparison ignores case.
            edit.FilterColumns = new List<string> { "City" };
            edit.Text = "jansen";
            Assert.Equal(0, edit.PopupGridView.RowCount);
            edit.Text = "UTRECHT";
            Assert.Equal(1, edit.PopupGridView.RowCount);
        }

        [Fact]
        public void LookUpColumnsBecomeGridColumnsAndPropertiesComeFromTheRegistration()
        {
            FreeTextLookupEdit edit = NewEdit();
            Assert.Equal(new[] { "Naam", "Plaats" }, edit.PopupGridView.Columns.Select(c => c.Caption));
            Assert.Equal(new[] { "Name", "City" }, edit.PopupGridControl.Columns.Cast<DataGridViewColumn>().Select(c => c.DataPropertyName));
            // The hidden Id column stays out of the grid, so only Name is shown.
            edit.LookUpColumns = new List<LookUpColumnInfo>
            {
                new LookUpColumnInfo { FieldName = "Id", Caption = "Nr", Visible = false },
                new LookUpColumnInfo { FieldName = "Name", Caption = "Naam" },
            };
            Assert.Equal(new[] { "Name" }, edit.PopupGridControl.Columns.Cast<DataGridViewColumn>().Select(c => c.DataPropertyName));
            Assert.IsType<RepositoryItemFreeTextLookupEdit>(edit.Properties);
            Assert.Equal("FreeTextLookupEdit", edit.Properties.EditorTypeName);
        }

        [Fact]
        public void PopupOpensOnlyWithRowsToShowAndOnEnterWhenAsked()
        {
            FreeTextLookupEdit edit = NewEdit();
            // "zzz" matches no row, so typing leaves the popup closed.
            edit.Text = "zzz";
            Ui.Raise(edit, "OnKeyPress", new KeyPressEventArgs('z'));
            Assert.False(edit.IsPopupOpen);
            edit.Text = "ja";
            Ui.Raise(edit, "OnKeyPress", new KeyPressEventArgs('a'));
            Assert.True(edit.IsPopupOpen);
            // Focus stays in the edit after the popup opens.
            Application.DoEvents();
            Assert.True(edit.Focused);
            edit.ClosePopup();

            // Entering the edit opens the popup only with OpenPopupOnEnter, and then puts the
            // caret at the end of the text.
            Ui.Raise(edit, "OnEnter", EventArgs.Empty);
            Assert.False(edit.IsPopupOpen);
            edit.OpenPopupOnEnter = true;
            Ui.Raise(edit, "OnEnter", EventArgs.Empty);
            Assert.True(edit.IsPopupOpen);
            Assert.Equal(edit.Text.Length, edit.SelectionStart);
        }

        [Fact]
        public void DownMovesToTheGridAndUpOnTheFirstRowBack()
        {
            FreeTextLookupEdit edit = NewEdit();
            edit.Focus();
            Ui.Key(edit, Keys.Down);
            Application.DoEvents();
            Assert.True(edit.IsPopupOpen);
            Assert.True(edit.PopupGridControl.Focused);
            // Up on the first grid row goes to the popup form and hands focus back to the edit.
            Ui.Key(edit.PopupGridControl.FindForm(), Keys.Up);
            Application.DoEvents();
            Assert.True(edit.Focused);
        }

        [Fact]
        public void EnterOrRowClickSelectsTheRow()
        {
            FreeTextLookupEdit edit = NewEdit();
            int selected = 0;
            edit.ItemSelected += (s, e) => selected++;
            edit.Text = "bak";
            edit.ShowPopup();
            Ui.Key(edit.PopupGridControl.FindForm(), Keys.Enter);
            Assert.Same(Ui.Customers[2], edit.SelectedItem);
            Assert.Equal("Bakker", edit.Text);
            // 6 is the length of "Bakker", so the caret ends up after the selected text.
            Assert.Equal(6, edit.SelectionStart);
            Assert.False(edit.IsPopupOpen);
            Assert.Equal(1, selected);

            edit.Text = "";
            edit.ShowPopup();
            // With empty text all rows show, so row index 1 is O'Brien.
            Ui.Raise(edit.PopupGridControl, "OnCellMouseClick", new DataGridViewCellMouseEventArgs(0, 1, 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)));
            Assert.Same(Ui.Customers[1], edit.SelectedItem);
            Assert.Equal("O'Brien", edit.Text);
            Assert.False(edit.IsPopupOpen);
            Assert.Equal(2, selected);

            // A row without a Name gives empty text but still raises ItemSelected.
            FreeTextLookupEdit unnamed = NewEdit(new List<Customer> { new Customer { Id = 4, City = "Delft" } });
            unnamed.ItemSelected += (s, e) => selected++;
            unnamed.ShowPopup();
            Ui.Key(unnamed.PopupGridControl.FindForm(), Keys.Enter);
            Assert.Equal("", unnamed.Text);
            Assert.Equal(3, selected);
        }
    }

    public class LookUpEditTests
    {
        static DevExpress.XtraEditors.LookUpEdit NewLookUp()
        {
            var edit = new DevExpress.XtraEditors.LookUpEdit();
            edit.Properties.DataSource = Ui.Customers;
            edit.Properties.DisplayMember = "Name";
            edit.Properties.ValueMember = "Id";
            return Ui.Show(edit);
        }

        [Fact]
        public void SelectHandlerReportsTheRowOnEnterAndLeaving()
        {
            var edit = NewLookUp();
            var handler = new LookUpEditSelectHandler(edit);
            var reported = new List<object>();
            handler.OnItemSelected += (s, row) => reported.Add(row);

            // EditValue 1 shows "Jan", three characters, at most five, so the handler filters and
            // opens the popup.
            edit.EditValue = 1;
            Assert.Equal(SearchMode.AutoFilter, edit.Properties.SearchMode);
            Assert.True(edit.IsPopupOpen);
            Ui.Raise(edit, "OnKeyUp", new KeyEventArgs(Keys.Return));
            Assert.Equal(new object[] { Ui.Customers[0] }, reported);
            edit.EditValue = 2;
            Ui.Raise(edit, "OnKeyUp", new KeyEventArgs(Keys.Return));
            Assert.Equal(new object[] { Ui.Customers[0], Ui.Customers[1] }, reported);
            Assert.Equal(SearchMode.AutoComplete, edit.Properties.SearchMode);
            // 7 is the length of "O'Brien": after Return the caret moves to the end.
            Assert.Equal(7, edit.SelectionStart);

            edit.EditValue = 3;
            // Leaving reports the current row as well.
            Ui.Raise(edit, "OnLeave", EventArgs.Empty);
            Assert.Same(Ui.Customers[2], reported.Last());
        }

        [Fact]
        public void SelectHandlerTakesAPopupClick()
        {
            var edit = NewLookUp();
            var handler = new LookUpEditSelectHandler(edit);
            object reported = null;
            handler.OnItemSelected += (s, row) => reported = row;
            edit.EditValue = 3;
            edit.ShowPopup();
            var list = ((DevExpress.XtraEditors.Popup.LookUpPopupForm)edit.PopupWindow).List;
            list.SelectedIndex = 1;
            Ui.Raise(list, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 2, 2, 0));
            Assert.Same(Ui.Customers[1], reported);
            // List index 1 is Customers[1], whose Id 2 becomes the edit value.
            Assert.Equal(2, edit.EditValue);
        }

        [Fact]
        public void SpecialKeysMoveTheCaret()
        {
            var edit = NewLookUp();
            new LookUpEditEnableSpecialKeys(edit);
            edit.EditValue = 1;
            // Caret inside "Jan". End gives 3 and Home gives 0.
            edit.Select(1, 0);
            Ui.Key(edit, Keys.End);
            Assert.Equal(3, edit.SelectionStart);
            Ui.Key(edit, Keys.Home);
            Assert.Equal(0, edit.SelectionStart);
        }
    }

    public class BindingHelperTests
    {
        [Fact]
        public void RereadsBoundValuesExceptTheExcluded()
        {
            var customer = new Customer { Name = "Jan", City = "Utrecht" };
            var name = new TextBox();
            var city = new TextBox();
            var panel = new Panel();
            panel.Controls.Add(city);
            var form = new Form();
            form.Controls.Add(name);
            form.Controls.Add(panel);
            name.DataBindings.Add("Text", customer, "Name");
            city.DataBindings.Add("Text", customer, "City");
            form.Show();

            customer.Name = "Bakker";
            customer.City = "Delft";
            // The excluded name box keeps "Jan". The city box inside the panel is reread, so
            // nested controls are covered.
            BindingHelper.UpdateValuesFromBoundItem(form, new Control[] { name });
            Assert.Equal("Jan", name.Text);
            Assert.Equal("Delft", city.Text);
            BindingHelper.UpdateValuesFromBoundItem(form, new Control[0]);
            Assert.Equal("Bakker", name.Text);
        }
    }
}
