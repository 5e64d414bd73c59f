// Stand-in for the Ingenico IDE280 fiscal cash register (a device): listens on 127.0.0.1:PORT and answers
// one text line per request, as GmpSmartDLL (stubs/GmpSmartDll) sends them: tab-separated fields, text in
// ISO-8859-9; the answer starts with the device's code. It keeps the fiscal state (departments, invoice
// limit, currency, payment applications, the open ticket, the period counters, Z and F numbers), refuses
// what a real ECR refuses and prints every document it makes to stdout: that is its paper.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace IngenicoEcr
{
    public class Ecr
    {
        const int UnknownCommand = 2100, NotPaired = 2101, NoTicket = 2102, UnknownDepartment = 2103,
            AboveRemaining = 2104, NotPaid = 2105, TicketOpen = 2106, UnknownApplication = 2107;
        const int InvoiceLimitTag = 0xDFED54, Cash = 1, Card = 2, Food = 3, Invoice = 2, XReport = 1, ZReport = 2, Drawer = 4;
        static readonly Encoding Turkish = Encoding.GetEncoding(28599);
        static readonly CultureInfo Tr = new CultureInfo("tr-TR");

        /// <summary>
        /// Departments, payment applications and the invoice limit are fixed in this stub. A real
        /// ECR reports the ones programmed into it.
        /// </summary>
        readonly (int Index, string Name, int Rate)[] departments = { (1, "KDV %0", 0), (2, "KDV %1", 100), (3, "KDV %10", 1000), (4, "KDV %20", 2000) };
        readonly (int Id, string Name, int Type)[] applications = { (1, "Garanti", 24), (2, "Akbank", 24), (3, "Sodexo", 8), (4, "Multinet", 8) };
        const long InvoiceLimit = 500000;
        public TextWriter Paper = Console.Out;
        bool paired;
        int zNo = 1, fNo;
        long avans, odeme, food, cash, credit, other, invoiceTotal, invoiceCash;
        Ticket ticket;

        class Ticket
        {
            public int Type;
            public long Total, Paid;
            public long[] ByType = new long[5];
        }

        public static void Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            var port = new Ecr().Listen(int.Parse(args[0]));
            Console.WriteLine($"IngenicoEcr listening on 127.0.0.1:{port}");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Serves one client at a time on a background thread; returns the port.</summary>
        public int Listen(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                    using (var client = listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        var reader = new StreamReader(stream, Turkish);
                        var writer = new StreamWriter(stream, Turkish) { AutoFlush = true, NewLine = "\n" };
                        string line;
                        while ((line = reader.ReadLine()) != null)
                            writer.WriteLine(Answer(line.Split('\t')));
                    }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        string Answer(string[] f)
        {
            try
            {
                if (f[0] == "ECHO")
                    return "0";
                if (f[0] == "PAIR")
                    paired = true;
                if (!paired)
                    return Error(NotPaired, "PAIRING REQUIRED");
                switch (f[0])
                {
                    case "PAIR":
                        return "0";
                    case "TLV":
                        return int.Parse(f[1]) == InvoiceLimitTag ? "0\t" + InvoiceLimit : Error(UnknownCommand, "UNKNOWN TAG");
                    case "DEPARTMENTS":
                        return "0\t" + string.Join("\t", departments.Select(d => $"{d.Index}\t{d.Name}\t{d.Rate}"));
                    case "CURRENCIES":
                        return "0\t949\tTL";
                    case "APPLICATIONS":
                        return "0\t" + string.Join("\t", applications.Select(a => $"{a.Id}\t{a.Name}\t{a.Type}"));
                    case "SALE":
                        return Sale(f);
                    case "SUBTOTAL":
                        return Subtotal(long.Parse(f[1]));
                    case "PAYMENT":
                        return Payment(f);
                    case "CLOSE":
                        return Close();
                    case "VOID":
                        if (ticket != null)
                            Print("*** FİŞ İPTAL ***", "");
                        ticket = null;
                        return "0";
                    case "REVERSE":
                        var reversed = f[1] == "5" ? "BANKA KARTI İPTAL" : "YEMEK ÇEKİ İADE";
                        Print("İADE", Line(reversed, Money(long.Parse(f[2]))), "");
                        return $"0\t{reversed} {Money(long.Parse(f[2]))} ONAY";
                    case "CASH":
                        return CashInOut(f);
                    case "FUNCTION":
                        return Function(int.Parse(f[1]));
                    case "PRINT":
                        Print("BİLGİ FİŞİ");
                        Print(f.Skip(1).ToArray());
                        Print("");
                        return "0";
                    case "DATA":
                        return $"0\t{zNo}\t{fNo}\t{avans}\t{odeme}\t{food}\t{cash}\t{credit}\t{other}\t{invoiceTotal}\t{invoiceCash}";
                    default:
                        return Error(UnknownCommand, "UNKNOWN COMMAND");
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                return Error(UnknownCommand, "BAD REQUEST");
            }
        }

        // SALE type department amount price name [source no tck vk date currency amount]
        string Sale(string[] f)
        {
            var department = departments.FirstOrDefault(d => d.Index == int.Parse(f[2]));
            if (department.Name == null)
                return Error(UnknownDepartment, "UNKNOWN DEPARTMENT " + f[2]);
            if (ticket == null)
            {
                ticket = new Ticket { Type = int.Parse(f[1]) };
                Print(ticket.Type == Invoice ? "FATURA" : ticket.Type == Food ? "YEMEK ÇEKİ FİŞİ" : "SATIŞ FİŞİ");
                if (ticket.Type == Invoice)
                    Print("FATURA NO: " + f[7].TrimStart('0'), "TCKN: " + f[8].TrimStart('0'), "VKN: " + f[9].TrimStart('0'),
                        $"TARİH: {f[10].Substring(4, 2)}.{f[10].Substring(2, 2)}.{f[10].Substring(0, 2)}");
            }
            var amount = decimal.Parse(f[3], CultureInfo.InvariantCulture);
            var price = long.Parse(f[4]);
            var sum = (long)Math.Round(amount * price);
            ticket.Total += sum;
            Print($"{f[5]}  {amount.ToString(Tr)} x {Money(price)}", Line(department.Name, Money(sum)));
            return "0";
        }

        string Subtotal(long amount)
        {
            if (ticket == null)
                return Error(NoTicket, "NO OPEN TICKET");
            if (ticket.Total + amount < 0)
                return Error(AboveRemaining, "DISCOUNT ABOVE TOTAL");
            ticket.Total += amount;
            Print(Line(amount < 0 ? "ARA TOPLAM İNDİRİM" : "ARA TOPLAM ARTIRIM", Money(amount)));
            return "0";
        }

        // PAYMENT type application amount text...
        string Payment(string[] f)
        {
            if (ticket == null)
                return Error(NoTicket, "NO OPEN TICKET");
            int type = int.Parse(f[1]);
            var amount = long.Parse(f[3]);
            var remaining = ticket.Total - ticket.Paid;
            var name = "NAKİT";
            if (type != Cash)
            {
                if (amount > remaining)
                    return Error(AboveRemaining, "PAYMENT ABOVE REMAINING " + Money(remaining));
                name = "HAVALE/EFT";
                if (type == Card || type == Food)
                {
                    name = applications.FirstOrDefault(a => a.Id == int.Parse(f[2]) && a.Type == (type == Card ? 24 : 8)).Name;
                    if (name == null)
                        return Error(UnknownApplication, "UNKNOWN PAYMENT APPLICATION " + f[2]);
                }
            }
            if (ticket.Paid == 0)
                Print(Line("TOPLAM", Money(ticket.Total)));
            ticket.Paid += amount;
            ticket.ByType[type] += amount;
            Print(Line(name, Money(amount)));
            Print(f.Skip(4).Where(l => l != "").ToArray());
            return $"0\t{name} {Money(amount)} ONAY, KALAN {Money(Math.Max(0, ticket.Total - ticket.Paid))}";
        }

        string Close()
        {
            if (ticket == null)
                return Error(NoTicket, "NO OPEN TICKET");
            if (ticket.Paid < ticket.Total)
                return Error(NotPaid, "TICKET NOT PAID, REMAINING " + Money(ticket.Total - ticket.Paid));
            var change = ticket.Paid - ticket.Total;
            if (ticket.Type == Invoice)
            {
                invoiceTotal += ticket.Total;
                invoiceCash += ticket.ByType[Cash] - change;
            }
            else
            {
                cash += ticket.ByType[Cash] - change;
                credit += ticket.ByType[Card];
                food += ticket.ByType[Food];
                other += ticket.ByType[4];
            }
            fNo++;
            if (change > 0)
                Print(Line("PARA ÜSTÜ", Money(change)));
            Print($"FİŞ NO: {fNo}  Z NO: {zNo}", "");
            ticket = null;
            return "0\t" + fNo;
        }

        string CashInOut(string[] f)
        {
            if (ticket != null)
                return Error(TicketOpen, "TICKET OPEN");
            var amount = long.Parse(f[1]);
            if (amount > 0)
                avans += amount;
            else
                odeme -= amount;
            var slip = Line(amount > 0 ? "AVANS" : "ÖDEME", Money(Math.Abs(amount)));
            Print(slip);
            Print(f.Skip(2).Where(l => l != "").ToArray());
            Print("");
            return "0\t" + slip;
        }

        string Function(int flags)
        {
            if (flags == Drawer)
            {
                Print("[ÇEKMECE AÇILDI]", "");
                return "0";
            }
            if (ticket != null)
                return Error(TicketOpen, "TICKET OPEN");
            if (flags != XReport && flags != ZReport)
                return Error(UnknownCommand, "UNKNOWN FUNCTION");
            Print(flags == ZReport ? "Z RAPORU" : "X RAPORU", $"Z NO: {zNo}  FİŞ SAYISI: {fNo}",
                Line("NAKİT", Money(cash)), Line("KREDİ KARTI", Money(credit)), Line("YEMEK ÇEKİ", Money(food)),
                Line("DİĞER", Money(other)), Line("FATURA", Money(invoiceTotal)), Line("FATURA NAKİT", Money(invoiceCash)),
                Line("AVANS", Money(avans)), Line("ÖDEME", Money(odeme)),
                Line("KASADAKİ NAKİT", Money(avans - odeme + cash + invoiceCash)), "");
            if (flags == ZReport)
            {
                zNo++;
                fNo = 0;
                avans = odeme = food = cash = credit = other = invoiceTotal = invoiceCash = 0;
            }
            return "0";
        }

        string Error(int code, string text)
        {
            Console.Error.WriteLine($"refused {code}: {text}");
            return $"{code}\t{text}";
        }

        void Print(params string[] lines)
        {
            foreach (var line in lines)
                Paper.WriteLine(line);
            Paper.Flush();
        }

        static string Money(long kurus) => (kurus / 100m).ToString("N2", Tr);

        static string Line(string left, string right) => left.PadRight(Math.Max(1, 36 - right.Length)) + right;
    }
}
