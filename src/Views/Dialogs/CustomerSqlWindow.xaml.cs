/*
 * Asks for SQL Server connection details for a customer export or import. On Continue it packs
 * them into Login and closes with a true result. The constructor flag changes only the wording and
 * the table tag.
 */
using System.Windows;
using dalsaNo.Services.DataTransfer;

namespace dalsaNo.Views.Dialogs;

public partial class CustomerSqlWindow
{
    public CustomerSqlWindow(bool export)
    {
        InitializeComponent();
        Heading.Text = export ? "Export to SQL Server" : "Import from SQL Server";
        Hint.Text = export
            ? "Writes customers, notes, credit, debit, and sale history. PosCustomers and PosCustomerSales on the server are replaced."
            : "Reads Customer or PosCustomers. Notes, credit, debit, and sale history are included when that database has them. Matching phone or email updates the shopper.";
        // Tag carries the table name "PosCustomers" for export and is left empty for import.
        TableBox.Tag = export ? "PosCustomers" : string.Empty;
    }

    public PosSqlLogin Login { get; private set; }

    private void OnContinue(object sender, RoutedEventArgs e)
    {
        var server = ServerBox.Text.Trim();
        var database = DatabaseBox.Text.Trim();
        // Only server and database are required; the window stays open until both are filled.
        if (server.Length == 0 || database.Length == 0)
        {
            System.Windows.MessageBox.Show(this, "Server and database are required.", "SQL Server",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Login = new PosSqlLogin
        {
            Server = server,
            Database = database,
            Username = UserBox.Text.Trim(),
            Password = PasswordBox.Password,
            CustomerTable = TableBox.Text.Trim(),
            UseWindowsAuth = UserBox.Text.Trim().Length == 0,
        };

        DialogResult = true;
    }
}
