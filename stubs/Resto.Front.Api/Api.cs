// Stand-in for iiko Front's plug-in API assembly Resto.Front.Api (not served by NuGet):
// only the types and members that the InjenicoTSM plug-in and the FrontHost stand-in call.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Contractor;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>Set by the host before it installs the plug-ins.</summary>
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void WarnFormat(string format, params object[] args);
        void Error(string message);
    }

    public interface IOperationService
    {
        void RegisterCashRegisterFactory(ICashRegisterFactory factory);
        Guid AddButtonToPaymentScreen(string caption, bool isChecked, Action callback);
        void UpdatePaymentScreenButtonState(Guid buttonId, string caption, bool isChecked);
        IEnumerable<ICafeSession> GetCafeSessions();
        IOrder TryGetOrderById(Guid orderId);
        CashRegisterInfo TryGetCashRegisterInfoById(Guid deviceId);
        void AddNotificationMessage(string message, string source);
        void AddWarningMessage(string message, string source);
        void AddErrorMessage(string message, string source);
    }

    public interface IOperationDataContext { }
}

namespace Resto.Front.Api.Data.Print
{
    public class Document
    {
        public XElement Markup { get; set; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public class Document : Print.Document { }

    public interface ICafeSession
    {
        int Number { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser { }
}

namespace Resto.Front.Api.Data.Device
{
    public enum State { Uninitialized, Started, FatalError }

    public class DeviceInfo
    {
        public State State { get; set; }
        public string Comment { get; set; }
        public DeviceSettings Settings { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device.Contractor
{
    public class PaymentType
    {
        public string Name { get; set; }
    }

    public class PaymentTypeToFiscalRegisterPaymentTypeId
    {
        public PaymentType PaymentType { get; set; }
        public string FiscalRegisterPaymentTypeId { get; set; }
    }

    public class CashRegisterInfo
    {
        public List<PaymentTypeToFiscalRegisterPaymentTypeId> PaymentTypeToFiscalRegisterPaymentTypeIds { get; } = new List<PaymentTypeToFiscalRegisterPaymentTypeId>();
    }
}

namespace Resto.Front.Api.Data.Device.Settings
{
    public abstract class DeviceSetting
    {
        public string Name { get; set; }
        public string Label { get; set; }
    }

    public class DeviceStringSetting : DeviceSetting
    {
        public string Value { get; set; }
    }

    public class DeviceNumberSetting : DeviceSetting
    {
        public decimal Value { get; set; }
    }

    public class DeviceBooleanSetting : DeviceSetting
    {
        public bool Value { get; set; }
    }

    public class DeviceSettings
    {
        public string Code { get; set; }
        public List<DeviceSetting> Settings { get; } = new List<DeviceSetting>();
    }

    public class FiscalRegisterTaxItem
    {
        public string TaxId { get; set; }
        public decimal TaxPercent { get; set; }
    }

    public class CashRegisterSettings : DeviceSettings
    {
        public List<FiscalRegisterTaxItem> FiscalRegisterTaxItems { get; } = new List<FiscalRegisterTaxItem>();
    }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public class ChequeSale
    {
        public Guid ProductId { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; }
        public decimal? Sum { get; set; }
        public string TaxId { get; set; }
        public bool IsTaxable { get; set; }
        public decimal? Vat { get; set; }
    }

    public class ChequePayment
    {
        public string Name { get; set; }
        public string PaymentRegisterId { get; set; }
        public decimal Sum { get; set; }
    }

    public class ChequeTask
    {
        public Guid OrderId { get; set; }
        public int OrderNumber { get; set; }
        public bool IsRefund { get; set; }
        public bool IsCancellation { get; set; }
        public List<ChequeSale> Sales { get; } = new List<ChequeSale>();
        public decimal ResultSum { get; set; }
        public decimal DiscountSum { get; set; }
        public decimal IncreaseSum { get; set; }
        public decimal CashPayment { get; set; }
        public List<ChequePayment> CardPayments { get; } = new List<ChequePayment>();
        public Print.Document TextBeforeCheque { get; set; }
        public Print.Document TextAfterCheque { get; set; }
    }

    public class PrintTextTask
    {
        public Print.Document Document { get; set; }
    }

    public class PayInTask
    {
        public decimal Sum { get; set; }
    }

    public class PayOutTask
    {
        public decimal Sum { get; set; }
    }

    public class XReportTask { }
    public class ZReportTask { }
    public class OpenSessionTask { }
    public class GetCashRegisterStatusTask { }
    public class BillTask { }
    public class DirectIoTask { }
    public class CheckFfd12MarkingTask { }
    public class CustomerDisplayTextTask { }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public class CashRegisterResult
    {
        /// <summary>
        /// This stub stores only the cash sum, total income, session and document number, and drops
        /// the serial number, sale and refund sums, fiscal sign, registration number and storage
        /// data. The iiko Front class also exposes those values as properties.
        /// </summary>
        public CashRegisterResult(decimal? cashSum, decimal? totalIncomeSum, int? session, string serialNumber, int? documentNumber,
            decimal? saleSum, decimal? refundSum, string fiscalSign, string registrationNumber, string storageNumber, int? storageDocumentNumber)
        {
            CashSum = cashSum;
            TotalIncomeSum = totalIncomeSum;
            Session = session;
            DocumentNumber = documentNumber;
        }

        public decimal? CashSum { get; }
        public decimal? TotalIncomeSum { get; }
        public int? Session { get; }
        public int? DocumentNumber { get; }
        public List<CashRegisterVatData> ChequeVatTotalizers { get; set; }
    }

    public class CashRegisterVatData
    {
        public CashRegisterVatData(string taxId, bool isTaxable, bool haveTaxAmount, decimal taxPercent, string name)
        {
            TaxId = taxId;
            IsTaxable = isTaxable;
            HaveTaxAmount = haveTaxAmount;
            TaxPercent = taxPercent;
        }

        public string TaxId { get; }
        public bool IsTaxable { get; }
        public decimal TaxPercent { get; }
        public decimal TaxAmount { get; set; }
        public bool HaveTaxAmount { get; set; }
    }

    public class CashRegisterStatus
    {
        public int ErrorCode { get; set; }
        public string StatusBarInfo { get; set; }
    }

    public class SupportedCommand { }

    public class QueryInfoResult
    {
        public QueryInfoResult(List<SupportedCommand> commands, bool isSupported) { }
    }

    public class DirectIoResult
    {
        public DirectIoResult(Print.Document document, string data) { }
    }

    public class CheckFfd12MarkingResult { }

    public class CashRegisterDriverParameters
    {
        public bool CanPrintText { get; set; }
        public bool CanPrintBarcode { get; set; }
        public bool CanPrintLogo { get; set; }
        public bool CanPrintQRCode { get; set; }
        public bool CanUseFontSizes { get; set; }
        public int Font0Width { get; set; }
        public int Font1Width { get; set; }
        public int Font2Width { get; set; }
        public bool IsCancellationSupported { get; set; }
        public bool ZeroCashOnClose { get; set; }
        public bool IsBillTaskSupported { get; set; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IProduct
    {
        Guid Id { get; }
    }

    public interface IOrderItem
    {
        bool Deleted { get; }
    }

    public interface IOrderModifierItem : IOrderItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderProductItem : IOrderModifierItem
    {
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderServiceItem : IOrderItem
    {
        IProduct Service { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderCompoundItem : IOrderItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        decimal Amount { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrder
    {
        IReadOnlyList<IOrderItem> Items { get; }
    }
}

namespace Resto.Front.Api.Data.View
{
    public enum InputDialogTypes { NumberPositive }

    public class InputDialogResult { }

    public class NumberInputDialogResult : InputDialogResult
    {
        public NumberInputDialogResult(long number) { Number = number; }
        public long Number { get; }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        int ShowChooserPopup(string title, List<string> items);
        string ShowKeyboard(string title, string initialText, bool isMultiline, int maxTextLength);
        InputDialogResult ShowInputDialog(string title, InputDialogTypes type);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class DeviceNotStartedException : Exception
    {
        public DeviceNotStartedException(string message) : base(message) { }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.Devices
{
    public interface ICashRegisterFactory
    {
        string CodeName { get; }
        CashRegisterSettings DefaultSettings { get; }
        ICashRegister Create(Guid deviceId, CashRegisterSettings settings);
    }

    /// <summary>What the POS calls on a cash register.</summary>
    public interface ICashRegister
    {
        string DeviceName { get; }
        DeviceInfo GetDeviceInfo();
        void Start();
        void Stop();
        void Setup(DeviceSettings newSettings);
        CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task);
        CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context);
        CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoZReport(ICafeSession cafeSession, ZReportTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult PrintText(PrintTextTask task, IUser cashier);
        void OpenDrawer(IUser cashier, IViewManager viewManager);
    }
}
