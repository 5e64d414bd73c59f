/*
 * Wraps the static GmpSmartDLL calls for the ECR. Each call returns a code and an answer made of
 * byte fields, and Check turns a non-zero code into an exception carrying the answer text;
 * DepartmentSale and Echo hand the code back instead. Table cuts a flat answer into rows of a
 * fixed field count for departments, currencies, applications, TLV values and period counters.
 * StartPairing fills the department, currency and application lists. Cardselect then stores the
 * chosen application, which Payment_Click sends for bank-card and YEMEKCEKI payments. Decimal sums
 * become whole kurus through Kurus.
 */
using InjenicoTSM.GMP;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace InjenicoTSM.Internal
{
    /// <summary>
    /// Работа с ККМ Ingenico IDE280 через драйвер GmpSmartDLL.
    /// Код ККМ, отличный от 0, становится исключением с кодом и текстом ККМ.
    /// </summary>
    class GMPRus
    {
        public List<PublicClass.ST_DEPARTMENT> stDepartments = new List<PublicClass.ST_DEPARTMENT>();
        public bool GetDepartmentsOK;
        public Dictionary<int, string> currencies = new Dictionary<int, string>();
        private List<(int Id, string Name, int Type)> applications = new List<(int Id, string Name, int Type)>();
        /// <summary>
        /// Set by Cardselect and read by Payment_Click. It keeps its last value between payments
        /// and is 0 before any choice.
        /// </summary>
        private int selectedApplication;

        public string GMP_DllLoad() => GmpSmartDLL.Version();

        public void GMP_ParamsSet(string ip, int port) => GmpSmartDLL.SetParams(ip, port);

        public void StartPairing()
        {
            // Pairing is checked before any list is read. Each list is replaced only after its own
            // call succeeds, so a failure part-way leaves the later lists as they were.
            Check(GmpSmartDLL.StartPairing(out var answer), answer);
            // Rows of three fields: index, a middle field that is skipped, and tax rate. A
            // non-numeric index or rate makes int.Parse throw.
            stDepartments = Table(GmpSmartDLL.GetDepartments(out answer), answer, 3)
                .Select(f => new PublicClass.ST_DEPARTMENT { Index = int.Parse(f[0]), taxRate = int.Parse(f[2]) }).ToList();
            GetDepartmentsOK = stDepartments.Count > 0;
            // ToDictionary throws if the ECR reports the same currency code twice.
            currencies = Table(GmpSmartDLL.GetCurrencies(out answer), answer, 2).ToDictionary(f => int.Parse(f[0]), f => f[1]);
            applications = Table(GmpSmartDLL.GetPaymentApplications(out answer), answer, 3)
                .Select(f => (int.Parse(f[0]), f[1], int.Parse(f[2]))).ToList();
        }

        /// <summary>
        /// Only the code is kept and the answer is discarded. A non-zero code is returned, not
        /// thrown.
        /// </summary>
        public PublicClass.ST_ECHO Echo() => new PublicClass.ST_ECHO { retcode = GmpSmartDLL.Echo(out _) };

        public uint Ping() => Echo().retcode;

        /// <summary>
        /// Takes the first field of the first row. An empty answer leaves no row, so the indexing
        /// throws.
        /// </summary>
        public uint GetTLV(int tag) => uint.Parse(Table(GmpSmartDLL.GetTlv(tag, out var answer), answer, 1)[0][0]);

        public uint DepartmentSale(int dept, CashSale2 sale, GMP.Enum.TTicketType type, PublicClass.ST_INVIOCE_INFO invoiceInfo)
        {
            // Invoice fields go in a fixed order, with byte fields as hex text, for example {0x10,
            // 0x12, 0x24} becomes "101224". Other ticket types send an empty array.
            var invoice = type != GMP.Enum.TTicketType.TInvoice ? new string[0] : new[]
            {
                invoiceInfo.source.ToString(), Hex(invoiceInfo.no), Hex(invoiceInfo.tck_no), Hex(invoiceInfo.vk_no),
                Hex(invoiceInfo.date), invoiceInfo.currency.ToString(), invoiceInfo.amount.ToString(),
            };
            var code = GmpSmartDLL.ItemSale((int)type, dept, sale.Amount, Kurus(sale.Price), GMP_Tools.GetBytesFromString(sale.Name), invoice, out var answer);
            // A failed sale is logged and its code returned rather than thrown, so the caller
            // decides what to do.
            if (code != 0)
                Plugin.Log_Error($"DepartmentSale {code}: {Text(answer)}");
            return code;
        }

        public void DiscountOrIncrease(ChequeTask chequeTask)
        {
            byte[][] answer;
            // A discount goes as a negative subtotal adjustment and an increase as a positive one.
            // If both sums are positive, both are sent, discount first; DiscountSum 12.50 sends
            // -1250.
            if (chequeTask.DiscountSum > 0)
                Check(GmpSmartDLL.Subtotal(-(int)Kurus(chequeTask.DiscountSum), out answer), answer);
            if (chequeTask.IncreaseSum > 0)
                Check(GmpSmartDLL.Subtotal((int)Kurus(chequeTask.IncreaseSum), out answer), answer);
        }

        /// <summary>
        /// Выбор платёжного приложения ККМ для следующей оплаты картой.
        /// </summary>
        public void Cardselect(IViewManager viewManager, int appType, int appId, bool autoSelect)
        {
            // Only applications of the requested type are offered. With autoSelect, an appId found
            // among them is used without asking. Otherwise the user picks by position in this
            // filtered list.
            var apps = applications.Where(a => a.Type == appType).ToList();
            if (autoSelect && apps.Any(a => a.Id == appId))
            {
                selectedApplication = appId;
                return;
            }
            int choice = viewManager.ShowChooserPopup("Payment application", apps.Select(a => a.Name).ToList());
            // A negative choice means the chooser was cancelled; selectedApplication keeps its
            // previous value.
            if (choice < 0)
                throw new Exception("User cancel payment application");
            selectedApplication = apps[choice].Id;
        }

        /// <summary>
        /// FirstOrDefault over a tuple list yields a default tuple when no name matches, so an
        /// unknown name gives 0 instead of throwing.
        /// </summary>
        public int GetBankIdByName(string name) => applications.FirstOrDefault(a => a.Name == name).Id;

        public void Payment_Click(uint amount, string text, EPaymentTypes type, bool printLogs)
        {
            // Only bank-card and YEMEKCEKI payments carry the selected application; every other
            // type sends 0.
            var app = type == EPaymentTypes.PAYMENT_BANK_CARD || type == EPaymentTypes.PAYMENT_YEMEKCEKI ? selectedApplication : 0;
            Check(GmpSmartDLL.Payment((int)type, app, amount, Lines(text), out var answer), answer, printLogs);
        }

        public void ReversePayment_Click(uint amount, EPaymentTypes type, bool printLogs)
        {
            Check(GmpSmartDLL.ReversePayment((int)type, amount, out var answer), answer, printLogs);
            // Reached only after Check succeeds. The amount is in kurus, so 2550 adds 25.50 to the
            // running return total.
            Savereturn.amount_to_return += amount / 100m;
        }

        public void PayinPayOut(int amount, string text, bool printLogs)
        {
            Check(GmpSmartDLL.CashInOut(amount, Lines(text), out var answer), answer, printLogs);
        }

        public void CloseTicket(int timeout) => Check(GmpSmartDLL.CloseTicket(timeout, out var answer), answer);

        public void ClearALL(bool printLogs) => Check(GmpSmartDLL.VoidTicket(out var answer), answer, printLogs);

        public void FunctionMessage(GMP.Enum.FunctionFlags flag) => Check(GmpSmartDLL.Function((int)flag, out var answer), answer);

        public void SyrvePrint(string markup) => Check(GmpSmartDLL.PrintText(Lines(markup), out var answer), answer);

        /// <summary>
        /// Счётчики периода ККМ, в курушах.
        /// </summary>
        public (int ZNo, int FNo, long AvansTotalAmount, long OdemeTotalAmount, long FoodRcptTotAmount,
            (long cashTotal, long creditTotal, long otherTotal) payment, (long TotalAmount, long cashTotalAmount) invoice) GetData()
        {
            // The period counters arrive as one row of ten numeric fields. Fewer than ten fields
            // leave no row, and the indexing throws.
            var v = Table(GmpSmartDLL.GetData(out var answer), answer, 10)[0].Select(long.Parse).ToArray();
            return ((int)v[0], (int)v[1], v[2], v[3], v[4], (v[5], v[6], v[7]), (v[8], v[9]));
        }

        /// <summary>
        /// Цифры в упакованный BCD, выровненные вправо: "123" в 2 байта = 0x01 0x23.
        /// </summary>
        public static void ConvertAscToBcdArray(string str, ref byte[] arr, int len)
        {
            // Pads on the left, then keeps the last len*2 characters, so longer input loses its
            // leading digits: "12345" with len 2 becomes "2345", giving 0x23 0x45.
            str = str.PadLeft(len * 2, '0');
            ConvertStringToHexArray(str.Substring(str.Length - len * 2), ref arr, len);
        }

        /// <summary>
        /// Каждые две цифры в один байт: "101224" = 0x10 0x12 0x24.
        /// </summary>
        public static void ConvertStringToHexArray(string str, ref byte[] arr, int len)
        {
            // Each pair is parsed as hex, so a pair such as "1A" also passes. str needs at least
            // len*2 characters and arr at least len bytes.
            for (int i = 0; i < len; i++)
                arr[i] = Convert.ToByte(str.Substring(i * 2, 2), 16);
        }

        /// <summary>
        /// Math.Round on decimal rounds half to even: 10.005 becomes 1000.5, then 1000. A negative
        /// sum throws OverflowException on the uint cast.
        /// </summary>
        private static uint Kurus(decimal sum) => (uint)Math.Round(sum * 100);

        private static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");

        private static string Text(byte[][] answer) => string.Join(" ", answer.Select(GMP_Tools.GetStringFromBytes));

        /// <summary>
        /// Разметка iiko (один или несколько документов) в строки текста.
        /// </summary>
        private static byte[][] Lines(string markup)
        {
            // Wrapping the markup in one root lets several top-level elements parse. Every text
            // node is split on newlines and trimmed, so tags drop out and each line becomes one
            // byte array: "<doc>A\nB</doc>" gives "A" and "B". Markup that is not well-formed XML
            // throws XmlException.
            return XElement.Parse("<r>" + markup + "</r>").DescendantNodes().OfType<XText>()
                .SelectMany(t => t.Value.Split('\n')).Select(l => GMP_Tools.GetBytesFromString(l.Trim())).ToArray();
        }

        /// <summary>
        /// printLogs matters only on success, because the answer text is logged after the code
        /// check.
        /// </summary>
        private static void Check(uint code, byte[][] answer, bool printLogs = false)
        {
            if (code != 0)
                throw new Exception($"ECR error {code}: {Text(answer)}");
            if (printLogs)
                Plugin.Log_Mess_Info(Text(answer));
        }

        private static List<string[]> Table(uint code, byte[][] answer, int width)
        {
            Check(code, answer);
            var fields = answer.Select(GMP_Tools.GetStringFromBytes).ToArray();
            // Fields past the last whole row are dropped: seven fields at width 3 give two rows,
            // and the seventh field is ignored.
            return Enumerable.Range(0, fields.Length / width).Select(i => fields.Skip(i * width).Take(width).ToArray()).ToList();
        }
    }
}
