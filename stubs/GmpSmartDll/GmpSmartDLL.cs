// Stand-in for Ingenico's GmpSmartDLL, the native (Windows) GMP3 driver of the IDE280 ECR:
// one static function per device operation that GMPRus calls. Each sends one text line to the ECR
// over TCP and returns the device's code; the answer's fields come back in `answer` as ISO-8859-9 bytes.
// When the ECR can't be reached it answers 61443 (timeout).
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

public static class GmpSmartDLL
{
    public const uint Timeout = 61443;
    const int Wait = 10000;
    static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
    static string ip;
    static int port;

    public static string Version() => "GmpSmartDll stand-in 1.0 (TCP)";

    public static void SetParams(string ecrIp, int ecrPort)
    {
        ip = ecrIp;
        port = ecrPort;
    }

    public static uint StartPairing(out byte[][] answer) => Send(out answer, Wait, "PAIR");

    public static uint Echo(out byte[][] answer) => Send(out answer, Wait, "ECHO");

    public static uint GetTlv(int tag, out byte[][] answer) => Send(out answer, Wait, "TLV", tag);

    public static uint GetDepartments(out byte[][] answer) => Send(out answer, Wait, "DEPARTMENTS");

    public static uint GetCurrencies(out byte[][] answer) => Send(out answer, Wait, "CURRENCIES");

    public static uint GetPaymentApplications(out byte[][] answer) => Send(out answer, Wait, "APPLICATIONS");

    /// <summary>Sells one line; the first line opens the ticket of that type (an invoice's fields go with it).</summary>
    public static uint ItemSale(int ticketType, int department, decimal amount, uint price, byte[] name, string[] invoice, out byte[][] answer)
        => Send(out answer, Wait, "SALE", ticketType, department, amount, price, name, invoice);

    /// <summary>Subtotal discount (amount &lt; 0) or increase (amount &gt; 0), in kurus.</summary>
    public static uint Subtotal(int amount, out byte[][] answer) => Send(out answer, Wait, "SUBTOTAL", amount);

    public static uint Payment(int type, int application, uint amount, byte[][] text, out byte[][] answer)
        => Send(out answer, Wait, "PAYMENT", type, application, amount, text);

    public static uint ReversePayment(int type, uint amount, out byte[][] answer) => Send(out answer, Wait, "REVERSE", type, amount);

    /// <summary>Cash in (amount &gt; 0) or cash out (amount &lt; 0), in kurus.</summary>
    public static uint CashInOut(int amount, byte[][] text, out byte[][] answer) => Send(out answer, Wait, "CASH", amount, text);

    public static uint CloseTicket(int timeout, out byte[][] answer) => Send(out answer, timeout, "CLOSE");

    public static uint VoidTicket(out byte[][] answer) => Send(out answer, Wait, "VOID");

    public static uint Function(int flags, out byte[][] answer) => Send(out answer, Wait, "FUNCTION", flags);

    public static uint PrintText(byte[][] lines, out byte[][] answer) => Send(out answer, Wait, "PRINT", lines);

    public static uint GetData(out byte[][] answer) => Send(out answer, Wait, "DATA");

    static uint Send(out byte[][] answer, int wait, params object[] request)
    {
        try
        {
            using (var client = new TcpClient { ReceiveTimeout = wait })
            {
                if (!client.ConnectAsync(ip, port).Wait(1000))
                    throw new TimeoutException();
                var stream = client.GetStream();
                var line = Latin1.GetBytes(string.Join("\t", request.Select(Field)) + "\n");
                stream.Write(line, 0, line.Length);
                var fields = new StreamReader(stream, Latin1).ReadLine().Split('\t');
                answer = fields.Skip(1).Select(Latin1.GetBytes).ToArray();
                return uint.Parse(fields[0]);
            }
        }
        catch (Exception)
        {
            answer = new[] { Latin1.GetBytes("NO ANSWER FROM ECR") };
            return Timeout;
        }
    }

    static string Field(object value)
    {
        switch (value)
        {
            case byte[] text:
                return Latin1.GetString(text).Split('\0')[0].Replace('\t', ' ').Replace('\n', ' ');
            case string text:
                return text;
            case IEnumerable list:
                return string.Join("\t", list.Cast<object>().Select(Field));
            default:
                return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
