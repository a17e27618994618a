/*
 * Coordinates one bank-terminal payment or refund against a persisted journal, so that an
 * operation is recorded before the terminal is asked to act and its outcome can be re-checked
 * later. Run checks the intent against the connection, holds the journal lock, and reads every
 * stored operation. A finished intent is returned as stored, and any other unfinished operation on
 * the same terminal blocks a new one. A new intent is journaled as "fail" if its preconditions
 * fail, otherwise as "unknown" before the claim and terminal call, then "wait" once a process id
 * exists. Any operation with a process id is then polled, possibly reconciled, validated and
 * written back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Solnevik.Payment
{
    public interface ITerminalJournal
    {
        /// <summary>
        /// Run holds this lock for its whole body, including every awaited terminal call.
        /// </summary>
        IDisposable Lock();
        IReadOnlyList<TerminalOperation> Read();
        void Write(TerminalOperation operation);
    }

    public interface IPaymentTerminalAdapter : IDisposable
    {
        bool CanCancel { get; }
        void ValidateResult(TerminalIntent intent, TerminalResult result);
        void ValidateRefundResult(TerminalResult original, TerminalResult result);
        Task<TerminalConnection> Connect(TerminalConnection candidate, CancellationToken token);
        Task<TerminalIdentity> GetStatus(CancellationToken token);
        Task<TerminalResult> StartPayment(long amountMinor, CancellationToken token);
        Task<TerminalResult> GetPaymentStatus(string processId, CancellationToken token);
        Task<TerminalResult> ReconcilePayment(string processId, CancellationToken token);
        Task CancelPayment(string processId, CancellationToken token);
        Task<TerminalResult> RefundPayment(long amountMinor, TerminalResult original, CancellationToken token);
        Task Disconnect(CancellationToken token);
    }

    public sealed class PaymentTerminalManager
    {
        private ITerminalJournal terminalJournal;
        private Func<TerminalConnection, IPaymentTerminalAdapter> adapterFactory;
        /// <summary>
        /// When this returns false, Run returns the "unknown" operation without starting a payment
        /// or refund.
        /// </summary>
        private Func<TerminalOperation, CancellationToken, Task<bool>> dispatchClaim;

        public PaymentTerminalManager(ITerminalJournal journal, Func<TerminalConnection, IPaymentTerminalAdapter> adapter, Func<TerminalOperation, CancellationToken, Task<bool>> claimDispatch)
        {
            terminalJournal = journal;
            adapterFactory = adapter;
            dispatchClaim = claimDispatch;
        }

        public async Task<TerminalOperation> Run(TerminalConnection connection, TerminalIntent intent, CancellationToken token = default)
        {
            // Runs before any journal access, so if it throws, nothing is recorded.
            PaymentJson.Amount(intent.AmountMinor);
            // The intent must name this connection's shop, device and terminal, and its kind must
            // be "payment" or "refund".
            if (intent.ShopId != connection.ShopId || intent.DeviceId != connection.DeviceId || intent.TerminalId != connection.Id || (intent.Kind != "payment" && intent.Kind != "refund")) throw new InvalidDataException("Терминал не привязан к этой кассе и магазину");
            using IDisposable guard = terminalJournal.Lock();
            var all = terminalJournal.Read();
            var operation = all.SingleOrDefault(o => o.Intent.Id == intent.Id);
            // A stored operation with the same id but a different intent is rejected rather than
            // resumed.
            if (operation != null && operation.Intent != intent) throw new InvalidDataException("Платёжное намерение изменено");
            if (operation != null && PaymentJson.Final(operation.State)) return operation;
            // Retrying the same intent id resumes it; only a different unfinished intent on this
            // terminal blocks.
            if (all.Any(o => o.Intent.TerminalId == intent.TerminalId && o.Intent.Id != intent.Id && !PaymentJson.Final(o.State))) throw new InvalidDataException("Сначала проверьте предыдущую банковскую операцию");
            IPaymentTerminalAdapter bank;
            // A failing factory marks only a new intent as "fail"; an existing record is left
            // unchanged.
            try { bank = adapterFactory(connection); } catch { if (operation == null) terminalJournal.Write(new TerminalOperation(intent, "fail")); throw; }
            using (bank)
            {
                if (operation == null)
                {
                    TerminalResult? original = null;
                    try
                    {
                        // Any exception here or in the refund checks marks the new intent "fail",
                        // since nothing has been sent to the terminal yet.
                        await bank.GetStatus(token);
                        if (intent.Kind == "refund")
                        {
                            var source = all.SingleOrDefault(o => o.Intent.Id == intent.OriginalId);
                            if (source?.State != "success" || source.Intent.Kind != "payment" || source.Intent.ShopId != intent.ShopId || source.Intent.TerminalId != intent.TerminalId || source.Intent.SaleId != intent.SaleId) throw new InvalidDataException("Исходная оплата не подтверждена для этой кассы");
                            // Every non-failed refund of this payment counts, pending ones
                            // included. Example: payment 10000, refunds 3000 success and 2000
                            // unknown give 5000, so a new refund of 6000 is rejected.
                            var returned = all.Where(o => o.Intent.OriginalId == source.Intent.Id && o.State != "fail").Sum(o => o.Intent.AmountMinor);
                            if (intent.AmountMinor > source.Intent.AmountMinor - returned) throw new InvalidDataException("Возврат превышает остаток банковской оплаты");
                            original = source.Result;
                        }
                    }
                    catch { terminalJournal.Write(new TerminalOperation(intent, "fail")); throw; }
                    // Recorded before dispatch so an interrupted terminal call still leaves a
                    // record of a possibly sent request.
                    operation = new TerminalOperation(intent, "unknown");
                    terminalJournal.Write(operation);
                    try
                    {
                        if (!await dispatchClaim(operation, token)) return operation;
                        var status = intent.Kind == "payment" ? await bank.StartPayment(intent.AmountMinor, token) : await bank.RefundPayment(intent.AmountMinor, original!, token);
                        if (string.IsNullOrWhiteSpace(status.ProcessId)) return operation;
                        operation = operation with { ProcessId = status.ProcessId, State = "wait" };
                        terminalJournal.Write(operation);
                    }
                    catch { return operation; }
                }
                // Without a process id there is nothing to poll, so the operation stays as
                // recorded.
                if (operation.ProcessId == null) return operation;
                try
                {
                    var state = await bank.GetPaymentStatus(operation.ProcessId, token);
                    // Reconciliation happens at most once per 10 seconds, tracked by ActualizedAt
                    // written before the call; a stamp 5 seconds old skips it.
                    if (state.Status == "unknown" && (!operation.ActualizedAt.HasValue || operation.ActualizedAt.Value <= DateTimeOffset.UtcNow.AddSeconds(-10)))
                    {
                        operation = operation with { ActualizedAt = DateTimeOffset.UtcNow };
                        terminalJournal.Write(operation);
                        state = await bank.ReconcilePayment(operation.ProcessId, token);
                    }
                    // The reply must carry this operation's process id and one of the four known
                    // statuses.
                    if (state.ProcessId != operation.ProcessId || state.Status is not ("wait" or "unknown" or "success" or "fail")) throw new InvalidDataException("Ответ относится к другой операции");
                    if (state.Status == "success")
                    {
                        bank.ValidateResult(intent, state);
                        // A refund result is also checked against the stored result of the
                        // original payment.
                        if (intent.Kind == "refund") bank.ValidateRefundResult(all.Single(o => o.Intent.Id == intent.OriginalId).Result!, state);
                    }
                    operation = operation with { State = state.Status, Result = state };
                }
                catch { operation = operation with { State = "unknown" }; }
                terminalJournal.Write(operation);
                return operation;
            }
        }
    }
}
