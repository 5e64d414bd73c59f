/*
 * Holds data shared inside the plug-in. Savereturn is made of static fields, so one copy serves
 * the whole process and every register instance reads and writes it. CashSale2 copies a cheque
 * line into the form sent to the register.
 */
using Resto.Front.Api.Data.Device.Tasks;
using System;

namespace InjenicoTSM.Internal
{
    /// <summary>
    /// Данные последнего заказа и сумма возвратов по картам за период.
    /// </summary>
    static class Savereturn
    {
        public static decimal amount_to_return;
        public static Guid orderid;
        public static int order_number;
        public static string order_comment;
        public static uint SavedZnoIIKO;
    }

    /// <summary>
    /// Строка чека, отправляемая в ККМ.
    /// </summary>
    class CashSale2
    {
        public CashSale2(ChequeSale sale)
        {
            Name = sale.Name;
            TaxId = sale.TaxId;
            Price = sale.Price;
            Amount = sale.Amount;
            // A null line sum becomes 0 rather than Price times Amount: Price 10, Amount 2 and Sum
            // null give Sum 0, not 20.
            Sum = sale.Sum ?? 0;
        }

        public string Name { get; set; }
        public string TaxId { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; }
        public decimal Sum { get; set; }
    }

    class DepartmentTaxIndex
    {
        public int Index { get; set; }
        public int TaxRateNormalized { get; set; }
    }
}
