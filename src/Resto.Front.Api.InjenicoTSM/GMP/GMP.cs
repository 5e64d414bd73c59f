/*
 * Numeric codes and plain data holders used with the GMP cash register driver. They cover payment
 * and reverse-payment kinds, ticket kinds, function flags, the invoice kind, and records for
 * invoice details, department tax and the echo reply.
 */
namespace InjenicoTSM.GMP
{
    /// <summary>
    /// Виды оплат и возвратов ККМ (коды драйвера GMP).
    /// </summary>
    public enum EPaymentTypes
    {
        PAYMENT_CASH_TL = 1,
        PAYMENT_BANK_CARD = 2,
        PAYMENT_YEMEKCEKI = 3,
        PAYMENT_BANKA_TRANSFERI = 4,
        REVERSE_PAYMENT_BANK_CARD_VOID = 5,
        REVERSE_PAYMENT_YEMEKCEKI = 6,
    }

    /// <summary>
    /// Because this class is named Enum, the bare name Enum inside this namespace resolves to it
    /// rather than to System.Enum.
    /// </summary>
    public static class Enum
    {
        public enum TTicketType
        {
            TProcessSale = 1,
            TInvoice = 2,
            TYemekceki = 3,
        }

        /// <summary>
        /// The values 1, 2 and 4 are distinct bits, so they can be combined with OR: an X report
        /// together with the drawer gives 5.
        /// </summary>
        public enum FunctionFlags
        {
            GMP_X_Report = 1,
            GMP_Z_Report = 2,
            GMP_Открыть_Денежный_Ящик = 4,
        }

        public enum InvoiceType
        {
            PAPER_INVOICE = 1,
        }
    }

    public static class PublicClass
    {
        /// <summary>
        /// The numbers and the date are held as raw byte arrays, not strings, so callers must fill
        /// them with bytes themselves.
        /// </summary>
        public class ST_INVIOCE_INFO
        {
            public byte source;
            public ulong amount;
            public int currency;
            public byte[] no;
            public byte[] tck_no;
            public byte[] vk_no;
            public byte[] date;
        }

        public class ST_DEPARTMENT
        {
            public int Index;
            public int taxRate;
        }

        public class ST_ECHO
        {
            public uint retcode;
        }
    }
}
