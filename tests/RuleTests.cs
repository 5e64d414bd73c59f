/*
 * Checks the rules below the jobs: cheque rejections by DoCheque called directly on the device, a
 * refusal from the Ecr itself, and payment application choice when autoselect is off. It also
 * checks the driver's number and text conversions. Each test gets its own Ecr, plus a Front whose
 * scripted answers are "1" then an empty line.
 */
using FrontHost;
using IngenicoEcr;
using InjenicoTSM.Internal;
using System.IO;
using System.Linq;
using Xunit;

namespace InjenicoTSM.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        readonly StringWriter paper = new StringWriter();
        readonly Front front;

        public RuleTests()
        {
            var port = new Ecr { Paper = paper }.Listen(0);
            // With autoselect=off, the first scripted answer "1" picks an application for the
            // first card cheque. The empty second answer cancels the next one.
            front = new Front(new[] { "127.0.0.1", port.ToString(), "autoselect=off" }, new StringReader("1\n\n"), new StringWriter());
        }

        [Fact]
        public void ChequesThatTheCodeOrTheEcrRefuse()
        {
            Assert.Equal("DeviceNotStartedException: Device not started", front.Run("z"));
            front.Run("start");
            front.Run("item Su 5 1 1");
            // Cheque builds the request without sending it. Forcing ResultSum to 6 for a single 5
            // item makes DoCheque throw.
            var mismatch = front.Cheque("cheque", "cash=6");
            mismatch.ResultSum = 6;
            Assert.Throws<Resto.Front.Api.Exceptions.PaymentActionFailedException>(() => front.Device.DoCheque(mismatch, front, null));
            var cancellation = front.Cheque("cheque", "cash=5");
            cancellation.IsCancellation = true;
            Assert.Equal("IsCancellation not supported", Assert.Throws<System.Exception>(() => front.Device.DoCheque(cancellation, front, null)).Message);
            // Cash of 4 for a 5 sale is accepted by the code, but the Ecr refuses it. Its error
            // code and text come back as an Exception.
            Assert.Equal("Exception: ECR error 2105: TICKET NOT PAID, REMAINING 1,00", front.Run("cheque cash=4"));
        }

        [Fact]
        public void PaymentApplicationIsChosenWhenNotAutoSelected()
        {
            front.Run("start");
            front.Run("item Su 5 1 1");
            Assert.Equal("cash=0 income=5 session=1 document=1", front.Run("cheque card=Garanti:5"));
            Assert.Matches(@"TOPLAM\s+5,00\s+Akbank\s+5,00", paper.ToString());
            front.Run("item Su 5 1 1");
            Assert.Equal("Exception: User cancel payment application", front.Run("cheque card=Garanti:5"));
        }

        [Fact]
        public void InvoiceNumbersAndDateAreConvertedForTheDriver()
        {
            var bytes = new byte[3];
            // An odd digit count gets a leading zero nibble to fill the 3 bytes.
            GMPRus.ConvertAscToBcdArray("12345", ref bytes, 3);
            Assert.Equal(new byte[] { 0x01, 0x23, 0x45 }, bytes);
            // Each pair of characters becomes one byte whose hex digits match them, so the date
            // keeps its digits.
            GMPRus.ConvertStringToHexArray("101226", ref bytes, 3);
            Assert.Equal(new byte[] { 0x10, 0x12, 0x26 }, bytes);
        }

        [Fact]
        public void TurkishLettersSurviveTheEcrCodePage()
        {
            const string text = "ĞÜŞİÖÇ ğüşıöç €I i";
            // The uppercase Turkish letters each take one byte, and the round trip returns the
            // original text unchanged.
            var bytes = GMP_Tools.GetBytesFromString(text);
            Assert.Equal(new byte[] { 208, 220, 222, 221, 214, 199 }, bytes.Take(6));
            Assert.Equal(text, GMP_Tools.GetStringFromBytes(bytes));
        }
    }
}
