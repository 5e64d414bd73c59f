// Stand-in for iiko Front, the POS program that loads this plug-in (the host's part and no more): sets PluginContext,
// loads Resto.Front.Api.InjenicoTSM.dll, creates every IFrontPlugin type there by reflection and calls Install(),
// creates the device through the registered factory, then reads typed cashier commands (see README).
// Its IViewManager asks on the console; log lines go to FrontHost.log beside it.
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device.Contractor;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace FrontHost
{
    public class Front : IOperationService, ILog, IViewManager, ICafeSession
    {
        readonly TextReader input;
        readonly TextWriter output;
        readonly string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FrontHost.log");
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        readonly Dictionary<string, string> paymentTypes = new Dictionary<string, string>();
        ICashRegisterFactory factory;
        Action invoiceButton;
        Order order = new Order { Number = 1 };

        public ICashRegister Device { get; }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: FrontHost IP PORT [edm=URL] [autoselect=on|off] [logs=on|off]");
                return;
            }
            Console.InputEncoding = Console.OutputEncoding = new UTF8Encoding(false);
            var front = new Front(args, Console.In, Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                Console.WriteLine(front.Run(line));
        }

        public Front(string[] args, TextReader input, TextWriter output)
        {
            this.input = input;
            this.output = output;
            values["IPSetting"] = args[0];
            values["PortSetting"] = args[1];
            foreach (var option in args.Skip(2).Select(a => a.Split(new[] { '=' }, 2)))
            {
                switch (option[0])
                {
                    case "edm":
                        values["EDM_BooleanSetting"] = "on";
                        values["EDM_UrlSetting"] = option[1];
                        break;
                    case "autoselect":
                        values["PaymentApplicationsAutoSelect_Setting"] = option[1];
                        break;
                    case "logs":
                        values["PrintDisplayTransactionLogs_Setting"] = option[1];
                        break;
                }
            }
            PluginContext.Log = this;
            PluginContext.Operations = this;
            var plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resto.Front.Api.InjenicoTSM.dll"));
            foreach (var type in plugin.GetTypes().Where(t => t.IsClass && t.GetInterface("IFrontPlugin") != null))
                type.GetInterface("IPlugin").GetMethod("Install").Invoke(Activator.CreateInstance(type, true), null);
            Device = factory?.Create(Guid.NewGuid(), Settings());
        }

        /// <summary>Runs one cashier command and returns what the POS shows.</summary>
        public string Run(string line)
        {
            var a = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0)
                return "";
            if (Device == null)
                return "no cash register: the plug-in registered no factory";
            try
            {
                switch (a[0])
                {
                    case "start":
                        Device.Start();
                        return "start done";
                    case "stop":
                        Device.Stop();
                        return "stopped";
                    case "info":
                        var info = Device.GetDeviceInfo();
                        return $"{Device.DeviceName}: {info.State} {info.Comment}";
                    case "status":
                        var status = Device.GetCashRegisterStatus(new GetCashRegisterStatusTask());
                        return $"status {status.ErrorCode} {status.StatusBarInfo}";
                    case "setup":
                        values["IPSetting"] = a[1];
                        values["PortSetting"] = a[2];
                        Device.Setup(Settings());
                        return "set up";
                    case "open":
                        return Show(Device.DoOpenSession(new OpenSessionTask(), null, this));
                    case "x":
                        return Show(Device.DoXReport(new XReportTask(), null, this));
                    case "z":
                        return Show(Device.DoZReport(this, new ZReportTask(), null, this));
                    case "payin":
                        return Show(Device.DoPayIn(new PayInTask { Sum = Parse(a[1]) }, null, this));
                    case "payout":
                        return Show(Device.DoPayOut(new PayOutTask { Sum = Parse(a[1]) }, null, this));
                    case "drawer":
                        Device.OpenDrawer(null, this);
                        return "drawer opened";
                    case "print":
                        return Show(Device.PrintText(new PrintTextTask { Document = Doc(line.Trim().Substring(5).Trim()) }, null));
                    case "item":
                    case "service":
                        var sale = a[0] == "item" ? new Line() : (Sale)new ServiceLine();
                        sale.Set(a[1], Parse(a[2]), a[0] == "item" ? Parse(a[3]) : 1, Parse(a.Last()));
                        order.Items.Add(sale);
                        order.Sales.Add(sale);
                        return Total();
                    case "modifier":
                        var modifier = new Line();
                        modifier.Set(a[1], Parse(a[2]), Parse(a[3]), Parse(a[4]));
                        order.Items.OfType<Line>().Last().Modifiers.Add(modifier);
                        order.Sales.Add(modifier);
                        return Total();
                    case "discount":
                        order.Discount += Parse(a[1]);
                        order.Sales.OfType<Line>().Last().ResultSum -= Parse(a[1]);
                        return Total();
                    case "invoice":
                        invoiceButton();
                        return "";
                    case "cheque":
                    case "refund":
                        var result = Device.DoCheque(Cheque(a), this, null);
                        order = new Order { Number = order.Number + 1 };
                        return Show(result);
                    default:
                        return "unknown command: " + a[0];
                }
            }
            catch (Exception e)
            {
                return $"{e.GetType().Name}: {e.Message}";
            }
        }

        CashRegisterSettings Settings()
        {
            var settings = factory.DefaultSettings;
            foreach (var setting in settings.Settings.Where(s => values.ContainsKey(s.Name)))
            {
                var value = values[setting.Name];
                if (setting is DeviceStringSetting text)
                    text.Value = value;
                if (setting is DeviceNumberSetting number)
                    number.Value = Parse(value);
                if (setting is DeviceBooleanSetting flag)
                    flag.Value = value == "on";
            }
            settings.FiscalRegisterTaxItems.AddRange(new[] { 0, 1, 8, 10, 18, 20 }.Select(v => new FiscalRegisterTaxItem { TaxId = "vat" + v, TaxPercent = v }));
            return settings;
        }

        public ChequeTask Cheque(params string[] a)
        {
            var task = new ChequeTask
            {
                OrderId = order.Id,
                OrderNumber = order.Number,
                IsRefund = a[0] == "refund",
                ResultSum = order.Sales.Sum(s => s.ResultSum),
                DiscountSum = Math.Max(order.Discount, 0),
                IncreaseSum = Math.Max(-order.Discount, 0),
                TextBeforeCheque = Doc(""),
                TextAfterCheque = Doc(""),
            };
            task.Sales.AddRange(order.Sales.Select(s => s.ToChequeSale()));
            foreach (var payment in a.Skip(1).Select(p => p.Split('=')))
            {
                var named = payment[1].Split(':');
                if (payment[0] == "cash")
                    task.CashPayment = Parse(payment[1]);
                else
                {
                    var name = named.Length > 1 ? named[0] : "Bank transfer";
                    paymentTypes[name] = payment[0] == "card" ? "2" : payment[0] == "food" ? "1" : "";
                    task.CardPayments.Add(new ChequePayment { Name = name, PaymentRegisterId = paymentTypes[name], Sum = Parse(named.Last()) });
                }
            }
            return task;
        }

        string Total() => FormattableString.Invariant($"order {order.Number}: {order.Sales.Count} lines, {order.Sales.Sum(s => s.ResultSum)}");

        static string Show(CashRegisterResult r) =>
            FormattableString.Invariant($"cash={r.CashSum} income={r.TotalIncomeSum} session={r.Session} document={r.DocumentNumber}");

        static decimal Parse(string text) => decimal.Parse(text, CultureInfo.InvariantCulture);

        static Document Doc(string text) => new Document { Markup = new XElement("doc", text) };

        #region IOperationService

        public void RegisterCashRegisterFactory(ICashRegisterFactory cashRegisterFactory)
        {
            factory = cashRegisterFactory;
            output.WriteLine("[front] cash register registered: " + factory.CodeName);
        }

        /// <summary>
        /// Keeps only the latest callback and passes Guid.Empty rather than the returned id. iiko
        /// Front keeps each added button under its own id.
        /// </summary>
        public Guid AddButtonToPaymentScreen(string caption, bool isChecked, Action callback)
        {
            invoiceButton = callback;
            UpdatePaymentScreenButtonState(Guid.Empty, caption, isChecked);
            return Guid.NewGuid();
        }

        /// <summary>
        /// buttonId is ignored and the caption only goes to output. In iiko Front the id selects
        /// which payment-screen button is updated.
        /// </summary>
        public void UpdatePaymentScreenButtonState(Guid buttonId, string caption, bool isChecked) =>
            output.WriteLine($"[front] payment screen button: {caption}{(isChecked ? " (checked)" : "")}");

        public IEnumerable<ICafeSession> GetCafeSessions() => new[] { this };

        public int Number => 1;

        public IOrder TryGetOrderById(Guid orderId) => order.Id == orderId ? order : null;

        public CashRegisterInfo TryGetCashRegisterInfoById(Guid deviceId)
        {
            var info = new CashRegisterInfo();
            info.PaymentTypeToFiscalRegisterPaymentTypeIds.AddRange(paymentTypes.Select(p =>
                new PaymentTypeToFiscalRegisterPaymentTypeId { PaymentType = new PaymentType { Name = p.Key }, FiscalRegisterPaymentTypeId = p.Value }));
            return info;
        }

        public void AddNotificationMessage(string message, string source) => output.WriteLine($"[{source}] {message}");

        public void AddWarningMessage(string message, string source) => output.WriteLine($"[{source} warning] {message}");

        public void AddErrorMessage(string message, string source) => output.WriteLine($"[{source} error] {message}");

        #endregion

        #region ILog

        public void Info(string message) => Write("INFO", message);

        public void InfoFormat(string format, params object[] args) => Info(args.Length == 0 ? format : string.Format(format, args));

        public void Warn(string message) => Write("WARN", message);

        public void WarnFormat(string format, params object[] args) => Warn(args.Length == 0 ? format : string.Format(format, args));

        public void Error(string message) => Write("ERROR", message);

        void Write(string level, string message) => File.AppendAllText(logFile, $"{DateTime.Now:s} {level} {message}\n");

        #endregion

        #region IViewManager

        public int ShowChooserPopup(string title, List<string> items)
        {
            output.WriteLine($"{title}: " + string.Join("  ", items.Select((item, i) => $"{i}) {item}")) + "  (empty: cancel)");
            return int.TryParse(Ask(), out var choice) && choice >= 0 && choice < items.Count ? choice : -1;
        }

        public string ShowKeyboard(string title, string initialText, bool isMultiline, int maxTextLength)
        {
            output.WriteLine($"{title} [{initialText}] (empty: cancel):");
            var text = Ask();
            return text.Length == 0 ? null : text.Length > maxTextLength ? text.Substring(0, maxTextLength) : text;
        }

        public InputDialogResult ShowInputDialog(string title, InputDialogTypes type)
        {
            output.WriteLine(title + ":");
            return long.TryParse(Ask(), out var number) && number > 0 ? new NumberInputDialogResult(number) : null;
        }

        string Ask()
        {
            output.Flush();
            return (input.ReadLine() ?? "").Trim();
        }

        #endregion
    }

    /// <summary>The open order: its items, every cheque line (modifiers too) and its discount.</summary>
    class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number;
        public decimal Discount;
        public List<IOrderItem> Items { get; } = new List<IOrderItem>();
        public List<Sale> Sales { get; } = new List<Sale>();
        IReadOnlyList<IOrderItem> IOrder.Items => Items;
    }

    class Sale : IProduct, IOrderItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name;
        public decimal Price, Vat;
        public decimal Amount { get; set; }
        public decimal ResultSum { get; set; }
        public bool Deleted => false;

        public void Set(string name, decimal price, decimal amount, decimal vat)
        {
            Name = name;
            Price = price;
            Amount = amount;
            Vat = vat;
            ResultSum = price * amount;
        }

        public ChequeSale ToChequeSale() => new ChequeSale
        {
            ProductId = Id, Name = Name, Price = Price, Amount = Amount, Sum = ResultSum, TaxId = "vat" + Vat, IsTaxable = true, Vat = Vat,
        };
    }

    class Line : Sale, IOrderProductItem
    {
        public List<Line> Modifiers { get; } = new List<Line>();
        public IProduct Product => this;
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Modifiers;
    }

    class ServiceLine : Sale, IOrderServiceItem
    {
        public IProduct Service => this;
    }
}
