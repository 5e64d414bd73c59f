/*
 * Builds e-Archive invoices from cheque tasks as XML files in an EDM folder next to the plug-in
 * assembly, then posts each queued file to the configured EDM URL. CreateOrder writes one file per
 * order, named by the order's Guid, so a second call for the same order overwrites the first.
 * SendInvoice deletes a file only after its POST returns. Any exception leaves the file in the
 * queue with a warning, so it is tried again on the next call.
 */
using Leaf.xNet;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Tasks;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace InjenicoTSM.EDM
{
    /// <summary>
    /// e-Archive (e-Arşiv) счета: очередь файлов рядом с плагином и отправка в сервис EDM.
    /// </summary>
    class EDMCL
    {
        public class Customerinfo
        {
            public string Adress;
            public string City;
            public string Country;
            public string Email;
            public string Name;
            public string Surname;
            public string Tax_id_number;
        }

        /// <summary>
        /// Computed once per process from the assembly location. CreateOrder writes to this folder
        /// and SendInvoice reads from it.
        /// </summary>
        private static readonly string Queue = Path.Combine(Path.GetDirectoryName(typeof(EDMCL).Assembly.Location), "EDM");
        private readonly string url;

        public EDMCL(CashRegisterSettings settings)
        {
            // The URL is copied when the object is built, so later edits to the device settings
            // are not seen by this instance.
            url = new InjenicoTSMCashRegisterSettings(settings).EDM_UrlSetting.Value;
        }

        /// <summary>
        /// Составляет счёт e-Archive по чеку и ставит его в очередь.
        /// </summary>
        public void CreateOrder(ChequeTask chequeTask, Customerinfo customer)
        {
            // Creating a directory that already exists does nothing, so this can run for every
            // cheque.
            Directory.CreateDirectory(Queue);
            // XAttribute throws on a null value, so every customer field must be set. Null line
            // sums and VAT are written as 0: a sale with Sum null and Vat null gives Sum="0"
            // Vat="0".
            var invoice = new XElement("Invoice",
                new XAttribute("Order", chequeTask.OrderNumber),
                new XAttribute("Date", DateTime.Now.ToString("yyyy-MM-dd HH:mm")),
                new XElement("Customer",
                    new XAttribute("Name", customer.Name), new XAttribute("Surname", customer.Surname),
                    new XAttribute("TaxId", customer.Tax_id_number), new XAttribute("Email", customer.Email),
                    new XAttribute("Adress", customer.Adress), new XAttribute("City", customer.City),
                    new XAttribute("Country", customer.Country)),
                chequeTask.Sales.Select(s => new XElement("Line",
                    new XAttribute("Name", s.Name), new XAttribute("Amount", s.Amount), new XAttribute("Price", s.Price),
                    new XAttribute("Sum", s.Sum ?? 0), new XAttribute("Vat", s.Vat ?? 0))),
                new XElement("Total", chequeTask.ResultSum));
            invoice.Save(Path.Combine(Queue, chequeTask.OrderId + ".xml"));
            Plugin.Log_Info($"e-Archive invoice queued: order {chequeTask.OrderNumber}");
        }

        /// <summary>
        /// Отправляет все счета из очереди; не принятые остаются до следующего раза.
        /// </summary>
        public void SendInvoice()
        {
            if (!Directory.Exists(Queue))
                return;
            // GetFiles returns a snapshot, so invoices queued while this loop runs wait for the
            // next call.
            foreach (var file in Directory.GetFiles(Queue, "*.xml"))
            {
                try
                {
                    // The response body is treated as the invoice number and is only shown in the
                    // notification.
                    var number = new HttpRequest().Post(url, File.ReadAllText(file), "application/xml").ToString();
                    File.Delete(file);
                    Plugin.Log_Mess_Info($"e-Archive invoice sent: {number}");
                }
                catch (Exception e)
                {
                    Plugin.Log_Mess_Warn($"e-Archive invoice {Path.GetFileName(file)} kept in queue: {e.Message}");
                }
            }
        }
    }
}
