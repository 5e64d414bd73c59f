/*
 * Drives each front-office job end to end. Every test builds a Front host aimed at an Ecr on a
 * loopback port and sends it text commands through Run. It then checks three things: the string
 * Run returns, what the Ecr printed to paper, and what the host wrote to screen. xUnit builds a
 * new instance per test, so each test gets its own Ecr and fresh counters. Front and Started wrap
 * host construction, and Started also issues start. Dialog answers come one per line from a
 * StringReader, or from Cashier when an answer must be computed mid-dialog.
 */
using FrontHost;
using IngenicoEcr;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace InjenicoTSM.Tests
{
    /// <summary>Each job as the host runs it: Install → factory → ICashRegister, against an IngenicoEcr on loopback.</summary>
    public class JobTests
    {
        /// <summary>
        /// Collects everything the Ecr prints. Printed matches against the whole accumulated text,
        /// so later cheques in one test still see earlier output.
        /// </summary>
        readonly StringWriter paper = new StringWriter();
        /// <summary>
        /// Collects host output such as install messages and the invoice button state. Tests check
        /// the latest state with EndsWith and earlier messages with Contains.
        /// </summary>
        readonly StringWriter screen = new StringWriter();
        readonly int port;

        public JobTests()
        {
            // Listen(0) lets the system choose a free port and returns the one bound, so parallel
            // test classes do not collide.
            port = new Ecr { Paper = paper }.Listen(0);
        }

        /// <summary>
        /// Host arguments are the ECR address and port, then extra options such as autoselect=off
        /// or edm=URL. The answers string is the scripted cashier input, one dialog answer per
        /// line.
        /// </summary>
        Front Front(string answers = "", params string[] options) =>
            new Front(new[] { "127.0.0.1", port.ToString() }.Concat(options).ToArray(), new StringReader(answers), screen);

        Front Started(string answers = "", params string[] options)
        {
            var front = Front(answers, options);
            // Failing here on the started message shows a pairing problem at its source rather
            // than as a later cheque error.
            front.Run("start");
            Assert.Contains("was started", screen.ToString());
            return front;
        }

        /// <summary>
        /// Regex search anywhere in the printed text. Patterns use \s+ between fields so padding
        /// and line breaks between them do not matter.
        /// </summary>
        void Printed(string pattern) => Assert.Matches(pattern, paper.ToString());

        /// <summary>A cashier whose answer to the next dialog is computed when it is asked.</summary>
        class Cashier : TextReader
        {
            public Func<string> Answer;
            /// <summary>
            /// Calls Answer each time a dialog reads a line, so a test can act at the moment the
            /// host asks. OpenSessionXAndZReports uses this to run an X report while a cheque is
            /// waiting.
            /// </summary>
            public override string ReadLine() => Answer();
        }

        static int FreePort()
        {
            // Binding port 0 and stopping at once yields a loopback port with nothing listening.
            // It stands for an absent ECR, or for an EDM service started only later.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void InstallRegistersTheCashRegisterAndTheInvoiceButton()
        {
            var front = Front();
            Assert.NotNull(front.Device);
            // Install alone already shows the button as OFF. Each invoice command toggles it, so
            // two runs return it to OFF.
            Assert.EndsWith("Invoice OFF" + Environment.NewLine, screen.ToString());
            front.Run("invoice");
            Assert.EndsWith("Invoice ON (checked)" + Environment.NewLine, screen.ToString());
            front.Run("invoice");
            Assert.EndsWith("Invoice OFF" + Environment.NewLine, screen.ToString());
        }

        [Fact]
        public void PluginDisabledBySettingsFileRegistersNothing()
        {
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InjenicoTSM.Settings.xml");
            // The file sits beside the test binaries and is written before Front is built, so
            // installation reads PluginEnabled false and registers no device and prints nothing.
            // It is deleted in finally so other tests get defaults.
            File.WriteAllText(file, "<Settings><PluginEnabled>false</PluginEnabled></Settings>");
            try
            {
                Assert.Null(Front().Device);
                Assert.Equal("", screen.ToString());
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void StartPairsAndReportsConnected()
        {
            var front = Started();
            Assert.Equal("Injenico IDE280: Started CONNECTED", front.Run("info"));
            Assert.Equal("status 0 CONNECTED", front.Run("status"));
        }

        [Fact]
        public void StartWithoutEcrIsFatalAndUnsetAddressIsSkipped()
        {
            // With no listener on the port, start reports the driver's timeout error on screen.
            // The device stays unstarted, so later jobs throw DeviceNotStartedException.
            var front = new Front(new[] { "127.0.0.1", FreePort().ToString() }, new StringReader(""), screen);
            front.Run("start");
            Assert.Contains("Ошибка таймаута по пингу", screen.ToString());
            Assert.Equal("DeviceNotStartedException: Device not started", front.Run("cheque cash=1"));

            // This address is expected to be skipped by start, as the test name says. The device
            // is left unstarted even though the port is live.
            var unset = new Front(new[] { "192.168.1.1", port.ToString() }, new StringReader(""), screen);
            unset.Run("start");
            Assert.Equal("DeviceNotStartedException: Device not started", unset.Run("cheque cash=1"));
        }

        [Fact]
        public void SetupToAnotherPortRestartsOnIt()
        {
            var otherPaper = new StringWriter();
            var otherPort = new Ecr { Paper = otherPaper }.Listen(0);
            var front = Started();
            // After setup the device runs on the second Ecr. The sale prints only on otherPaper,
            // and that Ecr's counters start at session 1, document 1.
            front.Run($"setup 127.0.0.1 {otherPort}");
            front.Run("item Su 5 1 1");
            Assert.Equal("cash=5 income=5 session=1 document=1", front.Run("cheque cash=5"));
            Assert.Contains("Su  1 x 5,00", otherPaper.ToString());
            Assert.DoesNotContain("Su", paper.ToString());
        }

        [Fact]
        public void SaleChequePutsEachLineInTheDepartmentOfItsVat()
        {
            var front = Started();
            // The fourth argument is the VAT. Items total 20 + 45.50 + 1 + 5 + 8 = 79.50, paid 50
            // cash and 29.50 by card, so income is 79.5 and cash 50. VAT 8 is expected to print as
            // KDV %20.
            front.Run("item Çay 10 2 10");
            front.Run("item Köfte 45.50 1 20");
            front.Run("modifier Acı 1 1 20");
            front.Run("item Su 5 1 0");
            front.Run("item Kola 8 1 8");
            Assert.Equal("cash=50 income=79.5 session=1 document=1", front.Run("cheque cash=50 card=Garanti:29.50"));
            Printed(@"Çay  2 x 10,00\s+KDV %10\s+20,00");
            Printed(@"Acı  1 x 1,00\s+KDV %20\s+1,00");
            Printed(@"Su  1 x 5,00\s+KDV %0\s+5,00");
            Printed(@"Kola  1 x 8,00\s+KDV %20\s+8,00");
            Printed(@"TOPLAM\s+79,50\s+Garanti\s+29,50\s+NAKİT\s+50,00\s+FİŞ NO: 1");

            front.Run("item Ayran 10 3 10");
            // Worked numbers: 3 × 10 = 30, less the discount of 5, gives 25 paid by transfer.
            // Income becomes 79.5 + 25 = 104.5 and cash stays 50.
            front.Run("discount 5");
            Assert.Equal("cash=50 income=104.5 session=1 document=2", front.Run("cheque transfer=25"));
            Printed(@"ARA TOPLAM İNDİRİM\s+-5,00\s+TOPLAM\s+25,00\s+HAVALE/EFT");
            front.Run("item Ayran 10 1 10");
            // A negative discount is a surcharge, printed as ARTIRIM: 10 + 2 = 12 is paid in cash.
            // That gives cash 62 and income 116.5.
            front.Run("discount -2");
            Assert.Equal("cash=62 income=116.5 session=1 document=3", front.Run("cheque cash=12"));
            Printed(@"ARA TOPLAM ARTIRIM\s+2,00");
        }

        [Fact]
        public void FoodCardChequeWorksAloneOnly()
        {
            var front = Started();
            front.Run("item Pilav 20 1 10");
            // Mixing a food card with cash is refused. Alone, the food card pays the full 20,
            // leaving cash at 0 while income rises to 20.
            Assert.Equal("PaymentActionFailedException: FoodCard cannot combine to another type of payments", front.Run("cheque food=Sodexo:10 cash=10"));
            Assert.Equal("cash=0 income=20 session=1 document=1", front.Run("cheque food=Sodexo:20"));
            Printed(@"YEMEK ÇEKİ FİŞİ\s+Pilav.*\s+.*\s+TOPLAM\s+20,00\s+Sodexo\s+20,00");
        }

        [Fact]
        public void PaperInvoiceCarriesTheNumbersTypedInItsDialog()
        {
            // The invoice dialog consumes these scripted lines. The printed invoice number, TCKN
            // and VKN come from them, and the date is today in dd.MM.yy.
            var front = Started("0\n123\n1\n22233344455\n2\n\n2\n9876543210\n3\n");
            front.Run("invoice");
            front.Run("item Su 5 2 1");
            Assert.Equal("cash=10 income=10 session=1 document=1", front.Run("cheque cash=10"));
            Printed(@"FATURA\s+FATURA NO: 123\s+TCKN: 22233344455\s+VKN: 9876543210\s+TARİH: " + DateTime.Now.ToString("dd\\.MM\\.yy"));
        }

        [Fact]
        public void ChequeAboveTheInvoiceLimitBecomesAnInvoice()
        {
            // A 6000 sale is above the invoice limit. The host switches the invoice button on, the
            // "3" answer feeds its dialog, and the cheque prints as FATURA number 1.
            var front = Started("3\n");
            front.Run("item Rakı 6000 1 20");
            Assert.Equal("cash=6000 income=6000 session=1 document=1", front.Run("cheque cash=6000"));
            Assert.Contains("Invoice ON (checked)", screen.ToString());
            Printed(@"FATURA\s+FATURA NO: 1\s");
        }

        [Fact]
        public void EArchiveInvoiceReachesTheEdmServiceOrWaitsForTheNextStart()
        {
            var queue = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EDM");
            // Clearing the queue first means the single-file assertion counts only this test's
            // invoice.
            if (Directory.Exists(queue))
                Directory.Delete(queue, true);
            // Nothing listens on edmPort yet, so sending fails and the invoice is kept in the
            // queue. The sale totals 2 × 10 + 45.50 = 65.50.
            var edmPort = FreePort();
            var front = Started("1\n2\n1234567890\n6\nmusteri.example\n6\n\n7\nAyşe\n9\n", $"edm=http://127.0.0.1:{edmPort}/");
            front.Run("invoice");
            front.Run("item Çay 10 2 10");
            front.Run("item Köfte 45.50 1 20");
            Assert.Equal("cash=65.5 income=65.5 session=1 document=1", front.Run("cheque cash=65.50"));
            Assert.Contains("kept in queue", screen.ToString());
            Assert.Single(Directory.GetFiles(queue));

            var sent = new StringWriter();
            var edm = new EdmService.EdmService { Printed = sent };
            // Once the service listens on that same port, running start again sends the queued
            // invoice. The queue directory then ends up empty.
            edm.Start(edmPort);
            try
            {
                front.Run("start");
                Assert.Matches(@"Name=""Ayşe"" Surname=""TUKETICI"" TaxId=""1234567890"" Email=""test@mail.example""", sent.ToString());
                Assert.Contains(@"<Line Name=""Köfte"" Amount=""1"" Price=""45.50"" Sum=""45.50"" Vat=""20"" />", sent.ToString());
                Assert.Empty(Directory.GetFiles(queue));
            }
            finally
            {
                // Stopping in finally releases the port even when an assertion fails.
                edm.Stop();
            }
        }

        [Fact]
        public void RefundReversesCardsPaysCashOutAndRefusesTransfer()
        {
            var front = Started();
            front.Run("item Köfte 100 1 20");
            // Worked numbers: a 100 sale is paid 60 cash and 40 by card. The card refund lowers
            // income to 60 and leaves cash alone. The cash refund lowers cash to 50 and leaves
            // income alone. A transfer refund throws.
            Assert.Equal("cash=60 income=100 session=1 document=1", front.Run("cheque cash=60 card=Akbank:40"));
            Assert.Equal("cash=60 income=60 session=1 document=1", front.Run("refund card=Akbank:40"));
            Assert.Equal("cash=50 income=60 session=1 document=1", front.Run("refund cash=10"));
            Assert.Equal("Exception: Refund to PAYMENT_BANKA_TRANSFERI not supported", front.Run("refund transfer=5"));
            Printed(@"BANKA KARTI İPTAL\s+40,00");
            Printed(@"ÖDEME\s+10,00");
        }

        [Fact]
        public void OpenSessionXAndZReports()
        {
            var cashier = new Cashier();
            // autoselect=off makes card payments ask for a payment application, and Cashier
            // supplies the answer when asked.
            var front = new Front(new[] { "127.0.0.1", port.ToString(), "autoselect=off" }, cashier, screen);
            front.Run("start");
            Assert.Equal("cash=0 income=0 session=1 document=0", front.Run("open"));
            front.Run("item Su 5 1 1");
            front.Run("cheque cash=5");
            Assert.Equal("cash=5 income=5 session=1 document=1", front.Run("x"));
            front.Run("item Su 5 1 1");
            Task<string> x = null;
            // When the card cheque's dialog asks, this runs an X report on another thread, waits
            // up to 500 ms, then answers "1". The X result equals the finished cheque's counters,
            // so the report is expected to complete only after the cheque.
            cashier.Answer = () => { x = Task.Run(() => front.Run("x")); x.Wait(500); return "1"; };
            Assert.Equal("cash=5 income=10 session=1 document=2", front.Run("cheque card=Garanti:5"));
            Assert.Equal("cash=5 income=10 session=1 document=2", x.Result);
            Assert.Equal("cash=5 income=5 session=1 document=2", front.Run("refund card=Akbank:5"));
            // The Z report zeroes cash, income and document count and opens session 2.
            Assert.Equal("cash=0 income=0 session=2 document=0", front.Run("z"));
            Printed(@"X RAPORU\s+Z NO: 1  FİŞ SAYISI: 1\s+NAKİT\s+5,00");
            Printed(@"Z RAPORU\s+Z NO: 1  FİŞ SAYISI: 2\s+NAKİT\s+5,00\s+KREDİ KARTI\s+5,00");
        }

        [Fact]
        public void PayInPayOutPrintTextAndDrawer()
        {
            var front = Started();
            // Pay-in and pay-out change cash only: 100 in and 30 out leave 70, with income and
            // document count unchanged.
            Assert.Equal("cash=100 income=0 session=1 document=0", front.Run("payin 100"));
            Assert.Equal("cash=70 income=0 session=1 document=0", front.Run("payout 30"));
            front.Run("print Merhaba dünya");
            Assert.Equal("drawer opened", front.Run("drawer"));
            Printed(@"AVANS\s+100,00\s+ÖDEME\s+30,00\s+BİLGİ FİŞİ\s+Merhaba dünya\s+\[ÇEKMECE AÇILDI\]");
        }
    }
}
