// Plays the host's part on the stand-in host from stubs/: starts the plug-in, plays the commands read from
// standard input, one a line, and disposes the plug-in at the end of the input.
using System.Globalization;
using Resto.Front.Api;
using Resto.Front.Api.Host;

// The host creates one NotificationService and passes it to the OperationService, so each
// StoreOrder and PrintBill below raises events on the same service the plug-in reads from
// PluginContext.
var notifications = new NotificationService();
var operations = new OperationService(notifications);
// PluginContext is filled before the plug-in is constructed on the using line, as the host does.
PluginContext.Operations = operations;
PluginContext.Notifications = notifications;
PluginContext.Log = new ErrorLog();
// Maps the name given to "open" to the order's Id; opening a name again points it at the new
// order.
var orderIds = new Dictionary<string, Guid>();

// Always fetches the host's current snapshot, since every change makes a new Order; an unknown
// name throws KeyNotFoundException.
Order Find(string name) => (Order)operations.GetOrderById(orderIds[name]);
// Invariant culture, so "1.5" reads the same on every machine; bad text gives FormatException, a
// too large value OverflowException.
decimal Number(string text) => decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture);

// The using disposes the plug-in once ReadLine returns null at the end of the input.
using (new Resto.Front.Api.ReportMetricsPlugin.ReportMetricsPlugin())
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        // A blank or spaces-only line yields an empty array, so FirstOrDefault gives null and the
        // line is skipped.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (words.FirstOrDefault())
            {
                case null:
                    break;
                case "open":
                    var order = Order.Open();
                    orderIds[words[1]] = order.Id;
                    operations.StoreOrder(order);
                    break;
                case "add":
                    operations.StoreOrder(Find(words[1]).AddItem(Number(words[2]), Number(words[3])));
                    break;
                case "delete":
                    // Item numbers are one-based in the input: "delete a 1" deletes index 0, and
                    // "delete a 0" gives -1 and ArgumentOutOfRangeException.
                    operations.StoreOrder(Find(words[1]).DeleteItem(int.Parse(words[2], CultureInfo.InvariantCulture) - 1));
                    break;
                case "total":
                    operations.PrintPreCheck(Find(words[1]).Id);
                    break;
                case "bill":
                    var orderId = Find(words[1]).Id;
                    operations.PrintBill(orderId);
                    foreach (var pair in operations.GetOrderExternalData(orderId))
                    {
                        Console.WriteLine($"{pair.Key}={pair.Value}");
                    }
                    break;
                default:
                    throw new FormatException("unknown command");
            }
        }
        catch (Exception e) when (e is FormatException || e is OverflowException || e is KeyNotFoundException || e is IndexOutOfRangeException || e is ArgumentOutOfRangeException)
        {
            Console.WriteLine($"Cannot read \"{line}\": {e.Message}");
        }
    }
}
