/*
 * Drives a fiscal cash register through the static GMPRus wrapper and exposes it to the Resto
 * front as an ICashRegister. Start probes the configured TCP endpoint, loads and configures the
 * wrapper, pairs, reads InvoiceLimit and becomes Started only if the department list was obtained.
 * DoCheque builds sale positions from the order, maps each to a device department by tax rate,
 * sends them, applies the discount or increase, takes card, food card, transfer and cash payments,
 * then closes the ticket. Report, pay-in and pay-out calls send one device function each and
 * return totals recomputed by GetCashRegisterData. GMP, locker, InvoiceLimit, the settings and
 * Internal.Savereturn are static and shared by every instance, and DoCheque and DoZReport require
 * Start to have succeeded first.
 */
using Leaf.xNet;
using Resto.Front.Api;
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
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.InjenicoTSM;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace InjenicoTSM
{
    /// <summary>
    /// Параметры устройства.
    /// </summary>
    sealed class InjenicoTSMCashRegister : ICashRegister
    {
        /// <summary>
        /// Set to false while PrintText sends text to the device and back to true once printing
        /// completes; being public static, it is one flag for the whole process rather than per
        /// device.
        /// </summary>
        public static bool errorshow = true;
        /// <summary>
        /// Single static lock taken by nearly every device call, so calls from all instances and
        /// threads reach the shared GMP wrapper one at a time.
        /// </summary>
        public static object locker = new object();
        /// <summary>
        /// Device value read by GetTLV in Start and DoXReport, and lazily in GetCashRegisterData
        /// when still zero. DoCheque compares the cheque total in hundredths against it, e.g. a
        /// limit of 500000 forces an invoice for a 5000.00 cheque.
        /// </summary>
        public static uint InvoiceLimit;
        /// <summary>
        /// Shared wrapper replaced on every Start and created lazily by GetDeviceInfo; the other
        /// methods use it as they find it.
        /// </summary>
        private static InjenicoTSM.Internal.GMPRus GMP;
        private readonly Guid deviceId;
        private CashRegisterSettings cashRegisterSettings;
        /// <summary>
        /// Moves to Started in Start when departments were read or whenever a ping returns 0; Start
        /// sets FatalError when the port probe fails, and Stop puts it back to Uninitialized.
        /// </summary>
        private Resto.Front.Api.Data.Device.State state = Resto.Front.Api.Data.Device.State.Uninitialized;
        /// <summary>
        /// Дружественное имя устройсвта.
        /// </summary>
        const string DeviceFriendlyName = "Injenico IDE280";
        /// <summary>
        /// When true, Start connects to a fixed alternative endpoint and port 7778, and
        /// GetCashRegisterData returns its result with both money totals set to null.
        /// </summary>
        private readonly bool test;
        /// <summary>
        /// When true, DoCheque calls BatchModeSale instead of sending positions one by one through
        /// ListModeSale.
        /// </summary>
        private readonly bool BatchMode;
        /// <summary>
        /// Static, so each new instance and each Setup call replace the settings seen by all
        /// instances and by other classes through InjenicoSettings.
        /// </summary>
        private static InjenicoTSMCashRegisterSettings _injenicoSettings;
        public static InjenicoTSMCashRegisterSettings InjenicoSettings => _injenicoSettings;
        /// <summary>
        /// Only stores the identifiers and wraps the settings; the device is not contacted until
        /// Start.
        /// </summary>
        public InjenicoTSMCashRegister(Guid deviceId, CashRegisterSettings cashRegisterSettings)
        {
            this.deviceId = deviceId;
            this.cashRegisterSettings = cashRegisterSettings;
            _injenicoSettings = new InjenicoTSMCashRegisterSettings(cashRegisterSettings);
        }

        /// <summary>
        /// Уникальный идентификатор устройства.
        /// </summary>
        public Guid DeviceId => deviceId;

        /// <summary>
        /// Человеческое имя устройства.
        /// </summary>
        public string DeviceName => DeviceFriendlyName;
        /// <summary>
        /// DoCheque and DoZReport call this before talking to the device; any state other than
        /// Started, including FatalError, throws DeviceNotStartedException.
        /// </summary>
        private void CheckStarted()
        {
            Plugin.Log_Info("CheckStarted()");
            if (state != Resto.Front.Api.Data.Device.State.Started)
            {
                throw new DeviceNotStartedException("Device not started");
            }
        }

        /// <summary>
        /// Метод, запрашивающий состояние устройства в данный момент (например, в автономном режиме или нет).
        /// </summary>
        public DeviceInfo GetDeviceInfo()
        {
            lock (locker)
            {
                Plugin.Log_Info("GetDeviceInfo()");

                string Message = "ERROR";
                uint ret;
                try
                {

                    // GetDeviceInfo can run before Start, so the wrapper is created here on
                    // demand; a wrapper built this way has not had its DLL load, parameter setup
                    // or pairing run.
                    if (GMP == null)
                    {
                        GMP = new InjenicoTSM.Internal.GMPRus();

                    }
                    // The Echo result is discarded; only the Ping return code decides the reported
                    // state.
                    _ = GMP.Echo().retcode;
                    ret = GMP.Ping();


                }
                catch (Exception e)
                {
                    Plugin.Log_Mess_Error(e.Message + e.StackTrace);
                    // The failure is logged with its stack trace, then rethrown as a plain
                    // Exception carrying only the message, so callers see neither the original
                    // type nor its stack.
                    throw new Exception(e.Message);

                }
                // Only code 0 changes state, to Started; BUSY, TIMEOUT and any other code leave
                // the previous state, so a device already Started stays Started after a failed
                // ping.
                switch (ret)
                {
                    case 0:
                        Message = "CONNECTED";
                        state = Resto.Front.Api.Data.Device.State.Started;
                        break;
                    case 61468:
                        Message = "BUSY";
                        break;
                    case 61443:
                        Message = "TIMEOUT";
                        break;
                    default:
                        Message = "ERROR";
                        break;


                }
                return new DeviceInfo { State = state, Comment = Message, Settings = cashRegisterSettings };
            }
        }
        /// <summary>
        /// Waits up to the timeout for an asynchronous TCP connect and returns whether the wait was
        /// signalled; any exception, such as a refused connection surfacing in EndConnect, gives
        /// false. The client is disposed in every case, so this only tests reachability.
        /// </summary>
        private bool IsPortOpen(string host, int port, TimeSpan timeout)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    var result = client.BeginConnect(host, port, null, null);
                    var success = result.AsyncWaitHandle.WaitOne(timeout);
                    client.EndConnect(result);
                    return success;
                }
            }
            catch
            {
                return false;
            }
        }
        public void Start()
        {
            int portTest = 7778;
            lock (locker)
            {
                // Reset first so every early return below leaves the device Uninitialized, except
                // the failed port probe, which sets FatalError.
                state = Resto.Front.Api.Data.Device.State.Uninitialized;
                Plugin.Log_Mess_Warn("Ingenico Integration Start...");
                var port = _injenicoSettings.PortSetting.Value;
                var ip = _injenicoSettings.IPSetting.Value;
                // A fixed default address is skipped without any device contact, leaving state
                // Uninitialized so CheckStarted will reject cheques until the address is changed
                // in Setup.
                if (ip == "192.168.1.1")
                {
                    Resto.Front.Api.PluginContext.Log.InfoFormat("пропускам 192.168.1.1");
                    return;

                }
                if (test)
                {
                    ip = "203.0.113.10";
                    port = portTest;
                }
                // Each Start discards the previous wrapper and builds a fresh one, so pairing and
                // department data always come from this run.
                GMP = new InjenicoTSM.Internal.GMPRus();
                // Cleared here because GetCashRegisterData subtracts this amount from TotalIncome;
                // DoZReport clears it as well.
                Internal.Savereturn.amount_to_return = 0;
                Plugin.Log_Info("Connect params:" + ip + ":" + port.ToString());
                // One-second reachability test before any wrapper call; on failure the state
                // becomes FatalError, which makes Setup call Start again on the next settings
                // change.
                if (!IsPortOpen(ip, (int)port, new TimeSpan(0, 0, 1)))
                {
                    Plugin.Log_Mess_Error("Ошибка таймаута по пингу");
                    state = Resto.Front.Api.Data.Device.State.FatalError;
                    return;
                }
                // DLL load, parameter setup and pairing must run in this order; each failure is
                // logged and ends Start with state Uninitialized rather than throwing to the
                // caller.
                try
                {
                    Plugin.Log_Info(GMP.GMP_DllLoad());

                }
                catch (Exception e)
                {
                    Plugin.Log_Mess_Error(e.Message + e.StackTrace);
                    return;

                }

                try
                {
                    GMP.GMP_ParamsSet(ip, (int)port);

                }
                catch (Exception e)
                {
                    Plugin.Log_Mess_Error(e.Message + e.StackTrace);
                    return;

                }
                try
                {
                    GMP.StartPairing();
                }
                catch (Exception e)
                {
                    Plugin.Log_Mess_Error(e.Message + e.StackTrace);
                    return;

                }
                // Read after pairing so DoCheque has the limit for its first cheque.
                InvoiceLimit = GMP.GetTLV(0xDFED54);

                // Department data is what SendPositions later maps sales to, so the device is
                // marked Started only when it was obtained.
                if (GMP.GetDepartmentsOK)
                {
                    state = Resto.Front.Api.Data.Device.State.Started;
                    Plugin.Log_Mess_Info($"Device: '{DeviceName} ({deviceId})' was started");
                }
                else
                {
                    state = Resto.Front.Api.Data.Device.State.Uninitialized;
                    Plugin.Log_Mess_Error($"Device: '{DeviceName} ({deviceId})' was Stopped !GetDepartmentsOK");
                }


                // Runs whether or not the device became Started; with EDM enabled, SendInvoice is
                // called on every Start.
                var EDM = new InjenicoTSM.EDM.EDMCL(cashRegisterSettings);
                if (_injenicoSettings.EDM_BooleanSetting.Value)
                {
                    EDM.SendInvoice();
                }

            }




        }

        /// <summary>
        /// Команда для остановки устройства.
        /// </summary>
        public void Stop()
        {
            // Only the state flag changes: no lock is taken and the shared wrapper is neither
            // closed nor released.
            PluginContext.Log.InfoFormat($"Device: '{DeviceName} ({deviceId})' was stopped");
            state = Resto.Front.Api.Data.Device.State.Uninitialized;
        }

        /// <summary>
        /// Команда для выполнения изменения настроек устройства.
        /// </summary>
        public void Setup(DeviceSettings newSettings)
        {
            lock (locker)
            {
                // Built from the previous settings before they are replaced, so the IP and port
                // comparison below sees the old and new values.
                var oldSettings = new InjenicoTSMCashRegisterSettings(cashRegisterSettings);
                Plugin.Log_Info($" Setup() Команда для выполнения изменения настроек устройства.");
                if (newSettings == null)
                    throw new ArgumentNullException("newSettings");
                // The cast assumes the front passes CashRegisterSettings; another DeviceSettings
                // type throws InvalidCastException here.
                cashRegisterSettings = (CashRegisterSettings)newSettings;
                var NewSettings = _injenicoSettings = new InjenicoTSMCashRegisterSettings(cashRegisterSettings);
                // Start can run twice in one Setup call, once to recover from FatalError and again
                // when the IP or port changed; the lock is re-entrant, so calling Start while
                // holding it is allowed.
                if (state == Resto.Front.Api.Data.Device.State.FatalError)
                    Start();
                if (oldSettings.IPSetting.Value != NewSettings.IPSetting.Value || oldSettings.PortSetting.Value != NewSettings.PortSetting.Value)
                    Start();

                PluginContext.Log.InfoFormat($"Device: '{DeviceName} ({deviceId})' was setup");

            }
        }
        public void RemoveDevice()
        {
            PluginContext.Log.InfoFormat($"Device: '{DeviceName} ({deviceId})' was removed");
        }

        #region Cheque

        public CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context)
        {
            lock (locker)
            {
                var Operation = PluginContext.Operations;
                Plugin.Log_Info($"DoCheque  ResultSum :{chequeTask.ResultSum} , IncreaseSum:{chequeTask.IncreaseSum} ,DiscountSum:{chequeTask.DiscountSum} , limint {InvoiceLimit} ");


                #region Данные заказа для исключения из фудкарты


                try
                {
                    // These values are stored in shared static fields of Internal.Savereturn for
                    // use outside this method; any failure here, such as no cafe session making
                    // First throw, is only logged and the cheque continues.
                    Internal.Savereturn.orderid = chequeTask.OrderId;
                    Internal.Savereturn.order_number = chequeTask.OrderNumber;
                    Internal.Savereturn.order_comment = chequeTask.TextAfterCheque.Markup.ToString();



                    // Takes the number of the first cafe session returned by the front.
                    Internal.Savereturn.SavedZnoIIKO = (uint)PluginContext.Operations.GetCafeSessions().First().Number;
                }
                catch (Exception e)
                {
                    Plugin.Log_Mess_Error(e.Message + e.StackTrace);

                }


                #endregion
                // Gross total before discount and increase, in hundredths: ResultSum 90,
                // DiscountSum 10 and IncreaseSum 0 give 10000, which is then compared with
                // InvoiceLimit.
                var totalKurus = (chequeTask.ResultSum + chequeTask.DiscountSum + chequeTask.IncreaseSum) * 100;

                // This check runs before CheckStarted, so the payment screen button is switched to
                // Invoice ON even when the cheque is later rejected because the device is not
                // started.
                if (totalKurus >= InvoiceLimit)
                {
                    // InvoiceLimit is a uint, so the division truncates: a limit of 12345 is
                    // logged as 123.
                    Plugin.Log_Mess_Info($"Only invoice for cheks over {InvoiceLimit / 100}");
                    InjenicoTSMPlugin.buttonstate = true;

                    // Here the caption is always Invoice ON, because buttonstate was set to true
                    // on the line above.
                    string caption = InjenicoTSMPlugin.buttonstate ? "Invoice ON" : "Invoice OFF";
                    Operation.UpdatePaymentScreenButtonState(InjenicoTSMPlugin.buttonid, caption,
                        InjenicoTSMPlugin.buttonstate);
                }





                CheckStarted();

                // Cancellation cheques are always rejected, in line with IsCancellationSupported
                // being false in GetCashRegisterDriverParameters.
                if (chequeTask.IsCancellation)
                {
                    string message = "IsCancellation not supported";

                    Plugin.Log_Mess_Error(message);
                    throw new Exception(message);
                }
                // Refunds are handled per payment register id: "" is rejected, "1" is reversed as
                // a food card payment, "2" is voided on the bank card, and cash is paid out as a
                // negative amount. Amounts go in hundredths, so a 12.50 refund is sent as 1250.
                if (chequeTask.IsRefund)
                {//Для возврата платежей c io картой
                    var refundSum = chequeTask.CardPayments.Where(p => p.PaymentRegisterId == "").Sum(e => e.Sum);
                    if (refundSum > 0)
                    {
                        const string message = "Refund to PAYMENT_BANKA_TRANSFERI not supported";

                        Plugin.Log_Mess_Error(message);
                        throw new Exception(message);
                    }
                    refundSum = chequeTask.CardPayments.Where(p => p.PaymentRegisterId == "1").Sum(e => e.Sum);
                    if (refundSum > 0)
                    {
                        Plugin.Log_Info($"Возврат по фудкарте {refundSum}");
                        GMP.ReversePayment_Click((uint)(refundSum * 100), InjenicoTSM.GMP.EPaymentTypes.REVERSE_PAYMENT_YEMEKCEKI, InjenicoSettings.PrintDisplayTransactionLogs_Setting.Value);

                    }
                    refundSum = chequeTask.CardPayments.Where(p => p.PaymentRegisterId == "2").Sum(e => e.Sum);
                    if (refundSum > 0)
                    {
                        Plugin.Log_Info($"Возврат по банковской карте на сумму {refundSum}");
                        GMP.ReversePayment_Click((uint)(refundSum * 100), InjenicoTSM.GMP.EPaymentTypes.REVERSE_PAYMENT_BANK_CARD_VOID, InjenicoSettings.PrintDisplayTransactionLogs_Setting.Value);

                    }
                    // Cash is returned as a pay-out, e.g. CashPayment 20 is sent as -2000; the
                    // (int) cast drops any fraction of a hundredth.
                    if (chequeTask.CashPayment > 0)
                    {
                        GMP.PayinPayOut(-(int)(chequeTask.CashPayment * 100), "", InjenicoSettings.PrintDisplayTransactionLogs_Setting.Value);
                    }
                    // The refund path returns without CloseTicket and without VAT totalizers,
                    // unlike the sale path below.
                    return GetCashRegisterData();
                }




                // Default ticket type, replaced by TYemekceki for food card cheques and by
                // TInvoice when CreateInvoice runs.
                var TicketType = InjenicoTSM.GMP.Enum.TTicketType.TProcessSale;

                if (chequeTask.CardPayments.Any(p => p.PaymentRegisterId == "1"))
                {
                    InjenicoTSMPlugin.buttonstate = false;

                    string caption = InjenicoTSMPlugin.buttonstate ? "Invoice ON" : "Invoice OFF";
                    Operation.UpdatePaymentScreenButtonState(InjenicoTSMPlugin.buttonid, caption,
                        InjenicoTSMPlugin.buttonstate);
                    TicketType = InjenicoTSM.GMP.Enum.TTicketType.TYemekceki;
                    if (chequeTask.CardPayments.Any(p => p.PaymentRegisterId != "1") || chequeTask.CashPayment > 0)
                    {
                        const string message = "FoodCard cannot combine to another type of payments";

                        Plugin.Log_Mess_Error(message);
                        throw new PaymentActionFailedException(message);
                    }
                    // FirstOrDefault cannot be null here, because the Any check above found a
                    // payment with register id "1".
                    GMP.Cardselect(viewManager, 8, GetPaymentAppId("1", chequeTask.CardPayments.FirstOrDefault(x => x.PaymentRegisterId == "1").Name), InjenicoSettings.PaymentApplicationsAutoSelect_Setting.Value);

                }
                // The same EDM instance is passed to CreateInvoice, which may add an e-archive
                // order to it, and then used by SendInvoice when EDM is enabled.
                var EDM = new InjenicoTSM.EDM.EDMCL(cashRegisterSettings);
                var stInvoiceInfo = new InjenicoTSM.GMP.PublicClass.ST_INVIOCE_INFO();
                if (InjenicoTSMPlugin.buttonstate)
                {
                    // Only this call can turn the ticket into TInvoice; it also fills
                    // stInvoiceInfo and can throw PaymentActionFailedException when the cashier
                    // cancels the dialogs.
                    TicketType = CreateInvoice(chequeTask, viewManager, stInvoiceInfo, TicketType, InjenicoSettings, EDM);
                }
                if (InjenicoSettings.EDM_BooleanSetting.Value)
                {
                    EDM.SendInvoice();
                }
                var orderById = Operation.TryGetOrderById(chequeTask.OrderId);
                // Throws if the rebuilt positions do not sum to the cheque total, so nothing is
                // sent to the device when order and cheque disagree.
                List<Internal.CashSale2> chequeTaskInternal = CreateChequeTaskInternal(chequeTask, orderById);
                if (BatchMode)
                {
                    BatchModeSale();
                }
                else
                {
                    ListModeSale(chequeTaskInternal, stInvoiceInfo, TicketType);
                }
                //Skidka Function  
                GMP.DiscountOrIncrease(chequeTask);
                PluginContext.Log.InfoFormat($"Device: '{DeviceName} ({deviceId})'. Cheque printed.");

                // Payments are taken in this order: bank card "2", food card "1", then transfer
                // ""; Payment_Click skips any type whose total is not positive.
                if (chequeTask.CardPayments.Count > 0)
                {
                    Payment_Click("2", InjenicoTSM.GMP.EPaymentTypes.PAYMENT_BANK_CARD, chequeTask, viewManager, InjenicoSettings.PrintDisplayTransactionLogs_Setting.Value, InjenicoSettings.PaymentApplicationsAutoSelect_Setting.Value);

                    Payment_Click("1", InjenicoTSM.GMP.EPaymentTypes.PAYMENT_YEMEKCEKI, chequeTask, viewManager, InjenicoSettings.PrintDisplayTransactionLogs_Setting.Value, InjenicoSettings.PaymentApplicationsAutoSelect_Setting.Value);

                    Payment_Click("", InjenicoTSM.GMP.EPaymentTypes.PAYMENT_BANKA_TRANSFERI, chequeTask, viewManager, InjenicoSettings.PrintDisplayTransactionLogs_Setting.Value, InjenicoSettings.PaymentApplicationsAutoSelect_Setting.Value);

                }


                if (chequeTask.CashPayment > 0)
                {
                    // The text sent with the cash payment is the after-cheque markup followed by
                    // the before-cheque markup.
                    GMP.Payment_Click((uint)(chequeTask.CashPayment * 100), DocToString(chequeTask.TextAfterCheque) + DocToString(chequeTask.TextBeforeCheque), InjenicoTSM.GMP.EPaymentTypes.PAYMENT_CASH_TL, InjenicoSettings.PrintDisplayTransactionLogs_Setting.Value);
                }

                // Only the sale path closes the ticket and attaches VAT totalizers computed from
                // the cheque sales.
                GMP.CloseTicket(10000);
                var cashRegisterData = GetCashRegisterData();
                cashRegisterData.ChequeVatTotalizers = GetVatTotalizers(chequeTask);
                return cashRegisterData;
            }
        }


        (List<Internal.DepartmentTaxIndex> allDepartments, Internal.DepartmentTaxIndex defaultDepartment) GetDepartments()
        {
            Plugin.Log_Info("Getting ST_DEPARTMENT");
            // Department tax rates are divided by 100 so they compare with percentages, e.g. a
            // stored 2000 matches 20.
            List<Internal.DepartmentTaxIndex> results = GMP.stDepartments.Select(d => new Internal.DepartmentTaxIndex { Index = d.Index, TaxRateNormalized = d.taxRate / 100 }).ToList();
            // The default department is the first rated 20, else the first rated 0, else null;
            // SendPositions falls back to it when no department matches.
            var defaultDepartment = results.FirstOrDefault(d => d.TaxRateNormalized == 20) ?? results.FirstOrDefault(d => d.TaxRateNormalized == 0);
            return (results, defaultDepartment);
        }

        private void BatchModeSale()
        {
            throw new NotSupportedException();
        }

        private void ListModeSale(IEnumerable<Internal.CashSale2> sales, InjenicoTSM.GMP.PublicClass.ST_INVIOCE_INFO invoiceInfo, InjenicoTSM.GMP.Enum.TTicketType type)
        {
            // No ProcessPositions step is passed, so each position is sent by DepartmentSale as
            // soon as it is mapped.
            SendPositions(sales, invoiceInfo, type, (deptIndex, sale, ticketType, stInvoiceInfo) => GMP.DepartmentSale(deptIndex, sale, ticketType, stInvoiceInfo));
        }

        private void SendPositions(
            IEnumerable<Internal.CashSale2> chequeTaskInternal,
            InjenicoTSM.GMP.PublicClass.ST_INVIOCE_INFO stInvoiceInfo,
            InjenicoTSM.GMP.Enum.TTicketType type,
            Func<int, Internal.CashSale2, InjenicoTSM.GMP.Enum.TTicketType, InjenicoTSM.GMP.PublicClass.ST_INVIOCE_INFO, uint> AddPosition,
            Func<int> ProcessPositions = null)
        {
            // Departments are read once per cheque from the wrapper's current stDepartments.
            var (allDepartments, defaultDepartment) = GetDepartments();
            foreach (var sale in chequeTaskInternal)
            {
                var table = InjenicoSettings.deviceSettings.FiscalRegisterTaxItems.FirstOrDefault(tx => tx.TaxId == sale.TaxId);
                // A sale whose TaxId has no entry in the configured tax table is treated as 0% in
                // the log, but is matched below to the 20% department.
                var taxPercent = (table?.TaxPercent ?? 0);
                Plugin.Log_Info($"Try to find Department for {sale.Name}, Price: {sale.Price}, Amount: {sale.Amount}, %Tax: {taxPercent}");
                // Example: a sale mapped to 10% with departments at 0, 10 and 20 goes to the 10%
                // department; with only 0 and 20 present, it falls back to the default department.
                var department = (table == null)
                    ? allDepartments.FirstOrDefault(d => d.TaxRateNormalized == 20)
                    : allDepartments.FirstOrDefault(d => d.TaxRateNormalized == taxPercent);

                if (department == null)
                {
                    Plugin.Log_Info($"find Department for {sale.Name} %tax = {taxPercent}");
                    Plugin.Log_Warn("Can't find tax category for " + sale.Name);
                    Plugin.Log_Info($"Forcibly assigning {defaultDepartment.TaxRateNormalized}% tax {sale.Name} again");
                    department = defaultDepartment;

                }
                Plugin.Log_Info($"DepartmentSale for {sale.Name}  dep.Index = {department.Index}");
                // Checked inside the loop, so an empty sales list never reaches this check.
                if (AddPosition == null)
                    throw new ArgumentNullException("AddPosition error");
                // A non-zero result from the position call clears the whole ticket on the device
                // with ClearALL(false) and aborts the cheque with PaymentActionFailedException.
                if (AddPosition(department.Index, sale, type, stInvoiceInfo) != 0)
                {
                    string message = $"DepartmentSale error";

                    Plugin.Log_Mess_Error(message);
                    GMP.ClearALL(false);
                    throw new PaymentActionFailedException(message);
                }
            }
            // processPositionResult is null when no ProcessPositions was given, and then the check
            // below is skipped.
            var processPositionResult = ProcessPositions?.Invoke();
            if (processPositionResult.HasValue && processPositionResult.Value != 0)
            {
                var message = $"Positions process error";
                PluginContext.Log.Error(message);
                throw new PaymentActionFailedException(message);
            }
        }


        /// <summary>
        /// Shows the invoice dialogs and fills stInvoiceInfo; it returns TInvoice when the invoice
        /// button is on and the type passed in otherwise. Every failure, including a cashier
        /// cancel, ends as PaymentActionFailedException.
        /// </summary>
        private static InjenicoTSM.GMP.Enum.TTicketType CreateInvoice(ChequeTask chequeTask, IViewManager viewManager, InjenicoTSM.GMP.PublicClass.ST_INVIOCE_INFO stInvoiceInfo, InjenicoTSM.GMP.Enum.TTicketType type, InjenicoTSMCashRegisterSettings settings, InjenicoTSM.EDM.EDMCL EDM)
        {
            try
            {
                if (InjenicoTSMPlugin.buttonstate)
                {
                    var invoiceRows = new List<string>();
                    // Paper invoice (0) is used unless EDM is enabled; then the cashier chooses,
                    // and -1 from the chooser means cancel.
                    int choice = 0;
                    var choices = new List<string>
                    {
                        "Paper Invoice", "E-Archive",
                    };
                    if (settings.EDM_BooleanSetting.Value)
                    {
                        choice = viewManager.ShowChooserPopup("Invoice Type", choices);
                    }
                    switch (choice)
                    {
                        case -1:
                            Plugin.Log_Info("User cancel Invoice");
                            throw new Exception("User cancel Invoice");
                        case 0:
                            // Paper rows are invoice number, ID number, tax ID and OK, so OK is
                            // index 3.
                            invoiceRows = new List<string>
                            {
                                "Invoice №:1",
                                "ID Number:11111111111",
                                "Tax ID NO:11111111111",
                                "OK"
                            };


                            break;
                        case 1:
                            // E-archive rows add address, city, country, email, name and surname,
                            // so OK is index 9.
                            invoiceRows = new List<string>
                            {
                                "Invoice №:1",
                                "ID Number:11111111111",
                                "Tax ID NO:11111111111",
                                "Adress:ACIK ADRESS",
                                "City:SEHIR",
                                "Country:ILCE",
                                "Email:mailadresi@mail.example",
                                "Name:NIHAI",
                                "Surname:TUKETICI",
                                "OK"
                            };


                            break;
                    }
                    // The chooser is shown again after each edit until an OK row is picked; the
                    // row index selects which field is edited.
                    bool loop = true;
                    do
                    {
                        int row = viewManager.ShowChooserPopup("Invoice", invoiceRows);
                        switch (row)
                        {
                            case -1:
                                Plugin.Log_Info("User cancel Invoice");
                                throw new Exception("User cancel Invoice");
                            case 1:
                            case 2:
                                // Each row is "label:value"; the label is reused as the prompt and
                                // the new value replaces everything after it.
                                var idField = invoiceRows[row].Split(':');
                                var answer = viewManager.ShowKeyboard(idField[0], "11111111111", false, 11);
                                // A null answer counts as digits here but is still replaced with
                                // the default on the next check, as are empty or non-digit input.
                                var digit = answer == null || answer.All(char.IsDigit);
                                if (!digit)
                                {
                                    Plugin.Log_Mess_Error("Only Digit must be");
                                }
                                if (answer == null || answer == "" || !digit)
                                {
                                    answer = "11111111111";

                                }
                                invoiceRows[row] = idField[0] + ":" + answer;
                                break;

                            case 0:
                                var invoiceNumber = invoiceRows[row].Split(':');
                                // The cast gives null when the dialog returns another result type
                                // or is cancelled, and then the row is left unchanged.
                                var numberResult = viewManager.ShowInputDialog(invoiceNumber[0], InputDialogTypes.NumberPositive) as NumberInputDialogResult;
                                if (numberResult != null)
                                {
                                    var invoiceNo = numberResult.Number.ToString();
                                    if (invoiceNo == null || invoiceNo == "")
                                    {
                                        invoiceNo = "1";

                                    }
                                    invoiceRows[row] = invoiceNumber[0] + ":" + invoiceNo;
                                }
                                break;
                            case 3:
                            case 4:
                            case 5:
                            case 6:

                                // Row 3 is OK in the paper list, so it ends the loop; in the
                                // e-archive list rows 3 to 6 are editable text fields.
                                if (choice == 0)
                                {
                                    loop = false;
                                }
                                else
                                {
                                    var field = invoiceRows[row].Split(':');
                                    var answerstr = viewManager.ShowKeyboard(field[0], field[1], false, 50);

                                    // Row 6 is the email field; input without @ is replaced with a
                                    // fixed address.
                                    if (row == 6 && (answerstr == null || !answerstr.Contains("@")))
                                    {
                                        Plugin.Log_Mess_Error("Email must have @");
                                        answerstr = "test@mail.example";
                                    }
                                    if (answerstr == null || answerstr == "")
                                    {
                                        answerstr = "1";

                                    }
                                    invoiceRows[row] = field[0] + ":" + answerstr;
                                }
                                break;
                            case 7:
                            case 8:
                                // Rows 7 and 8 only exist in the e-archive list; the else branch
                                // cannot be reached from the 4-row paper list.
                                if (choice == 1)
                                {
                                    var field = invoiceRows[row].Split(':');
                                    var answerstr = viewManager.ShowKeyboard(field[0], field[1], false, 50);

                                    if (answerstr == null || answerstr == "")
                                    {
                                        answerstr = "1";

                                    }
                                    invoiceRows[row] = field[0] + ":" + answerstr;
                                }
                                else
                                {
                                    loop = false;
                                }
                                break;
                            case 9:
                                loop = false;
                                break;

                        }


                    } while (loop);

                    foreach (string s in invoiceRows)
                    {
                        Plugin.Log_Info(s);
                    }
                    // For e-archive the customer is built from the edited rows: tax ID from row 2,
                    // address through surname from rows 3 to 8.
                    if (choice == 1)
                    {
                        var customer = new InjenicoTSM.EDM.EDMCL.Customerinfo
                        {
                            Adress = invoiceRows[3].Split(':')[1],
                            City = invoiceRows[4].Split(':')[1],
                            Country = invoiceRows[5].Split(':')[1],
                            Email = invoiceRows[6].Split(':')[1],
                            Name = invoiceRows[7].Split(':')[1],
                            Surname = invoiceRows[8].Split(':')[1],
                            Tax_id_number = invoiceRows[2].Split(':')[1]
                        };
                        EDM.CreateOrder(chequeTask, customer);
                    }
                    // The device record is marked PAPER_INVOICE for both choices; the e-archive
                    // choice differs only by the EDM order created above.
                    var invoiceType = InjenicoTSM.GMP.Enum.InvoiceType.PAPER_INVOICE;

                    // Amount is sent as 0 and the currency is the first key of the wrapper's
                    // currency table.
                    stInvoiceInfo.source = (byte)invoiceType;
                    stInvoiceInfo.amount = 0;


                    stInvoiceInfo.currency = GMP.currencies.First().Key;

                    // The invoice number, ID number and tax ID are converted to BCD in fixed
                    // buffers of 25, 12 and 12 bytes.
                    stInvoiceInfo.no = new byte[25];
                    InjenicoTSM.Internal.GMPRus.ConvertAscToBcdArray(invoiceRows[0].Split(':')[1],
                        ref stInvoiceInfo.no, stInvoiceInfo.no.Length);
                    //Invoice number

                    stInvoiceInfo.tck_no = new byte[12];
                    InjenicoTSM.Internal.GMPRus.ConvertAscToBcdArray(invoiceRows[1].Split(':')[1], ref stInvoiceInfo.tck_no,
                        stInvoiceInfo.tck_no.Length);

                    stInvoiceInfo.vk_no = new byte[12];
                    InjenicoTSM.Internal.GMPRus.ConvertAscToBcdArray(invoiceRows[2].Split(':')[1], ref stInvoiceInfo.vk_no,
                        stInvoiceInfo.vk_no.Length);

                    stInvoiceInfo.date = new byte[3];
                    // Today's date as ddMMyy is converted to 3 bytes, and those bytes are reversed
                    // in place before sending.
                    string strdatetime = DateTime.Now.ToString("ddMMyy");
                    InjenicoTSM.Internal.GMPRus.ConvertStringToHexArray(strdatetime, ref stInvoiceInfo.date, 3);

                    Array.Reverse(stInvoiceInfo.date);
                    type = InjenicoTSM.GMP.Enum.TTicketType.TInvoice;


                }
            }
            catch (Exception e)
            {

                Plugin.Log_Error(e.Message + e.StackTrace);
                throw new PaymentActionFailedException(e.Message + e.StackTrace);
            }
            return type;
        }



        /// <summary>
        /// Groups sales into one totalizer per TaxId or per matching taxable flag and percent, then
        /// adds the VAT contained in each tax-inclusive sum, rounded to 2 places away from zero.
        /// </summary>
        private static List<CashRegisterVatData> GetVatTotalizers(ChequeTask chequeTask)
        {
            var vatTotalizers = new List<CashRegisterVatData>();
            foreach (var sale in chequeTask.Sales)
            {
                var vatTotalizer = vatTotalizers.FirstOrDefault(item => item.TaxId == sale.TaxId || item.IsTaxable == sale.IsTaxable && item.TaxPercent == sale.Vat.GetValueOrDefault());
                var vat = sale.Vat.GetValueOrDefault();
                if (vatTotalizer == null)
                {
                    vatTotalizer = new CashRegisterVatData(sale.TaxId, sale.IsTaxable, true, sale.Vat.GetValueOrDefault(), $"vat {vat}%");
                    vatTotalizers.Add(vatTotalizer);
                }
                // Example: sum 10 at 20% gives 20*10/120 = 1.666..., added as 1.67; a sale with no
                // Vat counts as 0% and adds nothing.
                vatTotalizer.TaxAmount += decimal.Round(vat * sale.Sum.GetValueOrDefault() / (100 + vat), 2, MidpointRounding.AwayFromZero);
                vatTotalizer.HaveTaxAmount = true;
            }
            return vatTotalizers;
        }


        /// <summary>
        /// Rebuilds sale positions from the non-deleted order items, using each cheque sale matched
        /// by product id for the base values and overriding amount and sum with the order's
        /// figures. Sales with an empty product id are appended unchanged, and the result must add
        /// up to the cheque totals.
        /// </summary>
        private static List<Internal.CashSale2> CreateChequeTaskInternal(ChequeTask chequeTask, IOrder order)
        {
            var quantity = 1;
            var chequeTaskInternal = new List<Internal.CashSale2>();

            var orderItems = order.Items.Where(a => !a.Deleted);
            var sum = chequeTask.Sales.Sum(s => s.Sum);
            foreach (var item in orderItems)
            {
                var pitem = item as IOrderProductItem;
                if (pitem != null)
                {
                    // The first cheque sale with the product id is used, so repeated items all
                    // copy the same sale.
                    var sale = chequeTask.Sales.FirstOrDefault(s => s.ProductId == pitem.Product.Id);
                    if (sale == null)
                        continue;
                    // Product items take amount and sum from the order line, and each non-deleted
                    // modifier with a matching sale becomes its own position.
                    var cashSale = new Internal.CashSale2(sale)
                    {
                        Amount = pitem.Amount,
                        Sum = pitem.ResultSum
                    };
                    chequeTaskInternal.Add(cashSale);
                    foreach (var assignedModifier in pitem.AssignedModifiers.Where(a => !a.Deleted).ToList())
                    {
                        var chequeSale = chequeTask.Sales.FirstOrDefault(s => s.ProductId == assignedModifier.Product.Id);
                        if (chequeSale != null)
                        {
                            var modifierSale = new Internal.CashSale2(chequeSale)
                            {
                                Amount = assignedModifier.Amount,
                                Sum = assignedModifier.ResultSum
                            };
                            chequeTaskInternal.Add(modifierSale);
                        }
                    }
                }
                var sitem = item as IOrderServiceItem;
                if (sitem != null)
                {
                    var sale = chequeTask.Sales.FirstOrDefault(s => s.ProductId == sitem.Service.Id);
                    if (sale == null)
                        continue;
                    // Service items are sent as quantity 1 with price and sum both set to the
                    // service's ResultSum.
                    var cashSale = new Internal.CashSale2(sale)
                    {
                        Amount = quantity,
                        Sum = sitem.ResultSum,
                        Price = sitem.ResultSum
                    };
                    chequeTaskInternal.Add(cashSale);
                }
                var citem = item as IOrderCompoundItem;
                if (citem != null)
                {
                    var primaryComponent = citem.PrimaryComponent;
                    var primarySale = chequeTask.Sales.FirstOrDefault(s => s.ProductId == primaryComponent.Product.Id);
                    if (primarySale != null)
                    {
                        // Compound components set Price from the component's ResultSum and Amount
                        // from the compound item, leaving Sum as the CashSale2 constructor set it
                        // from the sale.
                        var componentSale = new Internal.CashSale2(primarySale)
                        {
                            Price = primaryComponent.ResultSum,
                            Amount = citem.Amount
                        };
                        chequeTaskInternal.Add(componentSale);
                        if (citem.SecondaryComponent != null)
                        {
                            var secondaryComponent = citem.SecondaryComponent;
                            var chequeSale = chequeTask.Sales.FirstOrDefault(s => s.ProductId == secondaryComponent.Product.Id);
                            if (chequeSale == null)
                            {
                                // A secondary component without a matching sale skips the rest of
                                // this item, including its common modifiers.
                                continue;
                            }
                            componentSale = new Internal.CashSale2(chequeSale)
                            {
                                Price = secondaryComponent.ResultSum,
                                Amount = citem.Amount
                            };
                            chequeTaskInternal.Add(componentSale);
                        }
                        foreach (var commonModifier in citem.CommonModifiers.Where(a => !a.Deleted).ToList())
                        {
                            var chequeSale = chequeTask.Sales.FirstOrDefault(s => s.ProductId == commonModifier.Product.Id);
                            if (chequeSale != null)
                            {
                                componentSale = new Internal.CashSale2(chequeSale)
                                {
                                    Amount = commonModifier.Amount,
                                    Sum = commonModifier.ResultSum
                                };
                                chequeTaskInternal.Add(componentSale);
                            }
                        }
                    }
                }
            }

            // Sales with no product id cannot be matched to order items, so they are added as
            // given.
            foreach (var sale in chequeTask.Sales.Where(s => s.ProductId == Guid.Empty))
            {
                chequeTaskInternal.Add(new Internal.CashSale2(sale));
            }
            var internalSum = chequeTaskInternal.Sum(a => a.Sum);
            // The rebuilt total must equal both the sum of cheque sales and ResultSum; e.g. sales
            // summing 100 against positions summing 95 abort the cheque.
            if (internalSum != sum || internalSum != chequeTask.ResultSum)
            {
                Plugin.Log_Error($"chequeTaskInternal.Sum == {internalSum}, chequeTask.Sales.Sum == {sum}, chequeTask.ResultSum == {chequeTask.ResultSum}");
                throw new PaymentActionFailedException("Amount of prepayment is not equals to cheque amount");
            }
            return chequeTaskInternal;
        }

        private string DocToString(Resto.Front.Api.Data.Print.Document Document)
        {
            return Document.Markup.ToString();
        }

        /// <summary>
        /// Sums the card payments for one payment register id and sends them as one device payment
        /// in hundredths; only bank card ("2") first asks the device to select a payment
        /// application.
        /// </summary>
        void Payment_Click(string type, InjenicoTSM.GMP.EPaymentTypes EPaymentType, ChequeTask chequeTask, IViewManager viewManager, bool printLogs, bool paymentApplicationsAutoMapping)
        {
            var total = chequeTask.CardPayments
                .Where(p => p.PaymentRegisterId == type)
                .Sum(e => e.Sum);
            if (total > 0)
            {
                if (type == "2")
                {
                    ChequePayment payment = chequeTask.CardPayments
                        .FirstOrDefault(p => p.PaymentRegisterId == type);
                    // The application id comes from the front's mapping of this register id and
                    // the first matching payment's name.
                    GMP.Cardselect(viewManager, 24, GetPaymentAppId(type, payment.Name), paymentApplicationsAutoMapping);

                }
                GMP.Payment_Click((uint)(total * 100), DocToString(chequeTask.TextAfterCheque) + DocToString(chequeTask.TextBeforeCheque), EPaymentType, printLogs);
            }
        }

        private int GetPaymentAppId(string type, string paymentName)
        {
            // Finds the front's payment type mapped to this fiscal register payment id with the
            // given name and turns its name into a bank id through the wrapper.
            var cashRegisterInfoById = Resto.Front.Api.PluginContext.Operations.TryGetCashRegisterInfoById(DeviceId);
            var paymentType = cashRegisterInfoById?.PaymentTypeToFiscalRegisterPaymentTypeIds
                .Where(x => x.FiscalRegisterPaymentTypeId == type)
                .Select(x => x.PaymentType)
                .FirstOrDefault(x => x.Name == paymentName);

            return GMP.GetBankIdByName(paymentType.Name);
        }
        #endregion

        #region XReport

        public CashRegisterResult GetCashRegisterData()
        {
            lock (locker)
            {
                // Lazily reads the limit if Start did not set it, so a later cheque has a value to
                // compare against.
                if (InvoiceLimit == 0)
                {
                    InvoiceLimit = GMP.GetTLV(0xDFED54);

                }

                // Device counters are in hundredths and are divided by 100 below; amount_to_return
                // is already in currency units and is subtracted without division.
                var data = GMP.GetData();

                decimal cashDeposit = (decimal)data.AvansTotalAmount / 100;

                decimal cashWithdraw = (decimal)data.OdemeTotalAmount / 100;
                decimal cashInOut = cashDeposit - cashWithdraw;
                decimal paymentCashSale = (decimal)(data.payment.cashTotal + data.invoice.cashTotalAmount) / 100;
                // Example: deposits 50000, withdrawals 10000, cash sales 20000 and invoice cash
                // 5000 give 500 - 100 + 250 = 650.
                decimal Cash = cashInOut + paymentCashSale;

                // Income adds non-cash invoice total, cash sales, credit, other and food receipt
                // totals, then subtracts amount_to_return.
                decimal TotalIncome = ((decimal)(data.invoice.TotalAmount - data.invoice.cashTotalAmount) / 100) +
                                      paymentCashSale +
                                      ((decimal)data.payment.creditTotal / 100) +
                                      ((decimal)data.payment.otherTotal / 100) -
                                      Internal.Savereturn.amount_to_return +
                                      ((decimal)data.FoodRcptTotAmount / 100);


                Plugin.Log_Info("Cash = cashDeposit - cashWithdraw + paymentCashSale (data.payment.cashTotal + data.invoice.cashTotalAmount)");
                Plugin.Log_Info("Cash: " + cashDeposit +
                                " - " + cashWithdraw +
                                " + " + paymentCashSale +
                                " = " + Cash +
                                ". TotalIncome: " + TotalIncome);

                if (test)
                {
                    return new CashRegisterResult(null, null, data.ZNo, "", data.FNo, null, null, "", "", "", null);
                }
                return new CashRegisterResult(Cash, TotalIncome, data.ZNo, "", data.FNo, null, null, "", "", "", null);
            }
        }

        public CashRegisterResult DoZReport(ICafeSession cafeSession, ZReportTask task, IUser cashier, IViewManager viewManager)
        {
            lock (locker)
            {
                // Requires Started; after a successful Z report amount_to_return is cleared so
                // TotalIncome no longer subtracts it.
                CheckStarted();
                try
                {
                    GMP.FunctionMessage(InjenicoTSM.GMP.Enum.FunctionFlags.GMP_Z_Report);
                    Internal.Savereturn.amount_to_return = 0;
                }
                catch (Exception e)
                {
                    Plugin.Log_Mess_Error(e.Message + e.StackTrace);
                    throw new Exception(e.Message);

                }
                PluginContext.Log.InfoFormat($"Device: '{DeviceName} ({deviceId})'. Z-report printed.");
                return GetCashRegisterData();
            }
        }
        #endregion

        public CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task)
        {
            lock (locker)
            {

                CashRegisterStatus Status = new CashRegisterStatus();
                Plugin.Log_Info("GetCashRegisterStatus()");
                string Message = "ERROR";
                try
                {
                    // Uses the same code mapping as GetDeviceInfo and also reports the raw ping
                    // code as ErrorCode; only code 0 changes state.
                    uint ret = GMP.Ping();
                    switch (ret)
                    {
                        case 0:
                            Message = "CONNECTED";
                            state = Resto.Front.Api.Data.Device.State.Started;
                            break;
                        case 61468:
                            Message = "BUSY";
                            break;
                        case 61443:
                            Message = "TIMEOUT";
                            break;
                        default:
                            Message = "ERROR";
                            break;


                    }
                    Status.ErrorCode = (int)ret;
                    Status.StatusBarInfo = Message;

                }
                catch (Exception e)
                {
                    Plugin.Log_Mess_Error(e.Message + e.StackTrace);
                    throw new Exception(e.Message);

                }
                return Status;

            }
        }

        public CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager)
        {
            lock (locker)
            {
                PluginContext.Log.InfoFormat($"---- DoXReport start.");
                try
                {
                    GMP.FunctionMessage(InjenicoTSM.GMP.Enum.FunctionFlags.GMP_X_Report);
                    // The limit is read again after each X report.
                    InvoiceLimit = GMP.GetTLV(0xDFED54);

                }
                catch (Exception e)
                {
                    Plugin.Log_Mess_Error(e.Message + e.StackTrace);
                    throw new Exception(e.Message);

                }
                PluginContext.Log.InfoFormat($"---- DoXReport end.");
                return GetCashRegisterData();
            }


        }

        public CashRegisterResult PrintText(PrintTextTask task, IUser cashier)
        {
            // The markup is read before taking the lock; GetCashRegisterData at the end takes the
            // lock itself.
            var text = task.Document.Markup.ToString();
            lock (locker)
            {
                errorshow = false;
                PluginContext.Log.InfoFormat($"-- printed text start");
                PluginContext.Log.InfoFormat(text);

                try
                {
                    GMP.SyrvePrint(text);
                    // The device is cleared after printing with ClearALL(false).
                    GMP.ClearALL(false);
                }
                catch (Exception e)
                {
                    Plugin.Log_Mess_Error(e.Message + e.StackTrace);
                    throw new Exception(e.Message);

                }
                errorshow = true;
                PluginContext.Log.InfoFormat($"---- printed text end.");
            }
            return GetCashRegisterData();
        }

        /// <summary>
        /// No device call is made; the session is only logged and current totals are returned.
        /// </summary>
        public CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager)
        {
            PluginContext.Log.InfoFormat($"Session opened.");
            return GetCashRegisterData();
        }

        public CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager)
        {
            lock (locker)
            {
                // Settings are rebuilt from this instance's cashRegisterSettings on each call, not
                // taken from the shared static copy.
                InjenicoTSMCashRegisterSettings settings = new InjenicoTSMCashRegisterSettings(cashRegisterSettings);
                PluginContext.Log.InfoFormat($"---Pay IN {task.Sum}");
                try
                {
                    // Sent in hundredths; the (int) cast truncates, so 10.005 becomes 1000.
                    GMP.PayinPayOut((int)(task.Sum * 100), "", settings.PrintDisplayTransactionLogs_Setting.Value);

                }
                catch (Exception e)
                {
                    Plugin.Log_Mess_Error(e.Message + e.StackTrace);
                    throw new Exception(e.Message);

                }
                PluginContext.Log.InfoFormat($"---- Pay IN  end.");
            }
            return GetCashRegisterData();
        }

        public CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager)
        {
            lock (locker)
            {
                InjenicoTSMCashRegisterSettings settings = new InjenicoTSMCashRegisterSettings(cashRegisterSettings);
                PluginContext.Log.InfoFormat($"---Pay OUT {-task.Sum}");
                try
                {
                    // Pay-outs use the same call with a negative amount, e.g. 25.50 is sent as
                    // -2550.
                    GMP.PayinPayOut((int)(-(task.Sum * 100)), "", settings.PrintDisplayTransactionLogs_Setting.Value);

                }
                catch (Exception e)
                {
                    Plugin.Log_Mess_Error(e.Message + e.StackTrace);
                    throw new Exception(e.Message);

                }
                PluginContext.Log.InfoFormat($"---- Pay  OUT  end.");
            }
            return GetCashRegisterData();
        }



        #region DrawerAndQuery
        public void OpenDrawer(IUser cashier, IViewManager viewManager)
        {
            lock (locker)
            {
                PluginContext.Log.InfoFormat($"---- Open drawer start.");
                try
                {
                    GMP.FunctionMessage(InjenicoTSM.GMP.Enum.FunctionFlags.GMP_Открыть_Денежный_Ящик);

                }
                catch (Exception e)
                {
                    Plugin.Log_Mess_Error(e.Message + e.StackTrace);
                    throw new Exception(e.Message);

                }
                PluginContext.Log.InfoFormat($"---- Open drawer end.");
            }
        }

        public bool IsDrawerOpened()
        {
            // Always reports the drawer as closed; the device is not asked.
            return false;
        }

        public QueryInfoResult GetQueryInfo()
        {
            PluginContext.Log.InfoFormat($"Device: '{DeviceName} ({deviceId})'. Get query info.");
            // Reports no supported commands.
            return new QueryInfoResult(new List<SupportedCommand>(), false);
        }

        public DirectIoResult DirectIo(DirectIoTask task, IUser cashier)
        {
            PluginContext.Log.InfoFormat($"Device: '{DeviceName} ({deviceId})'. DirectIo.");
            // Returns an empty document and a fixed string without contacting the device.
            return new DirectIoResult(new Document(), "123123123");
        }

        public CheckFfd12MarkingResult CheckFfd12Marking(CheckFfd12MarkingTask task)
        {
            PluginContext.Log.WarnFormat($"Device: '{DeviceName} ({deviceId})'. CheckFfd12Marking not supported.");
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only returns current totals, in line with IsBillTaskSupported being false.
        /// </summary>
        public CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager)
        {
            PluginContext.Log.InfoFormat($"Device: '{DeviceName} ({deviceId})'. BillCheque.");
            return GetCashRegisterData();
        }

        public void CustomerDisplayIdle(TimeSpan timeToIdle)
        {
            PluginContext.Log.InfoFormat($"Device: '{DeviceName} ({deviceId})'. CustomerDisplayIdle.");
        }

        public void CustomerDisplayText(CustomerDisplayTextTask task)
        {
            PluginContext.Log.InfoFormat($"Device: '{DeviceName} ({deviceId})'. CustomerDisplayText.");
        }

        public CashRegisterDriverParameters GetCashRegisterDriverParameters()
        {
            // Font widths are characters per line for the three sizes; cancellation and bill tasks
            // are declared unsupported, matching DoCheque and DoBillCheque.
            return new CashRegisterDriverParameters
            {
                CanPrintText = true,
                CanPrintBarcode = true,
                CanPrintLogo = true,
                CanPrintQRCode = true,
                CanUseFontSizes = true,
                Font0Width = 36,
                Font1Width = 24,
                Font2Width = 12,
                IsCancellationSupported = false,
                ZeroCashOnClose = false,
                IsBillTaskSupported = false
            };


        }


        #endregion


    }
}
