// Example of DevExpressHelpers: a FreeTextLookupEdit and a LookUpEdit over a few customers, a label showing what was
// selected, and text boxes bound to the selected customer, refreshed by BindingHelper.UpdateValuesFromBoundItem.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;
using DevExpressHelpers;
using DevExpressHelpers.Controls.FreeTextLookupEdit;
using DevExpressHelpers.LookUpEdit;

public class Customer
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string City { get; set; }
}

public static class Program
{
    [STAThread]
    public static void Main()
    {
        var customers = new List<Customer>
        {
            new Customer { Id = 1, Name = "Jansen BV", City = "Utrecht" },
            new Customer { Id = 2, Name = "Bakker & Zn", City = "Amsterdam" },
            new Customer { Id = 3, Name = "De Vries", City = "Delft" },
        };
        var form = new Form { Text = "DevExpressHelpers example", ClientSize = new Size(420, 200) };
        var selected = new Label { Location = new Point(10, 80), AutoSize = true, Text = "Nothing selected" };
        var details = new Panel { Location = new Point(10, 110), Size = new Size(400, 80) };
        var name = new TextBox { Location = new Point(0, 0), Width = 190 };
        var city = new TextBox { Location = new Point(200, 0), Width = 190 };
        details.Controls.AddRange(new Control[] { name, city });
        var current = new BindingSource { DataSource = typeof(Customer) };
        name.DataBindings.Add("Text", current, "Name");
        city.DataBindings.Add("Text", current, "City");

        var freeText = new FreeTextLookupEdit
        {
            Location = new Point(10, 10), Width = 400, DataSource = customers, MemberName = "Name",
            FilterColumns = new List<string> { "Name", "City" },
            LookUpColumns = new List<LookUpColumnInfo>
            {
                new LookUpColumnInfo { FieldName = "Name", Caption = "Name" },
                new LookUpColumnInfo { FieldName = "City", Caption = "City" },
            },
        };
        freeText.ItemSelected += (s, e) =>
        {
            var customer = (Customer)freeText.SelectedItem;
            selected.Text = "Free text: " + customer.Name;
            current.DataSource = customer;
            BindingHelper.UpdateValuesFromBoundItem(form, new Control[] { freeText });
        };

        var lookUp = new DevExpress.XtraEditors.LookUpEdit { Location = new Point(10, 45), Width = 400 };
        lookUp.Properties.DataSource = customers;
        lookUp.Properties.DisplayMember = "Name";
        lookUp.Properties.ValueMember = "Id";
        new LookUpEditEnableSpecialKeys(lookUp);
        new LookUpEditSelectHandler(lookUp).OnItemSelected += (s, row) =>
        {
            if (row is Customer customer)
            {
                selected.Text = "Look-up: " + customer.Name;
                current.DataSource = customer;
                BindingHelper.UpdateValuesFromBoundItem(form, new Control[] { lookUp });
            }
        };

        form.Controls.AddRange(new Control[] { freeText, lookUp, selected, details });
        Application.Run(form);
    }
}
