/*
 * Runs one queue item through the batch worker, either as the first signing of a pending item or
 * as a retry of a failed or paused item from its retained request. Both paths follow the same
 * steps: open an action audit and check state, start an execution attempt and a worker
 * observation, then set the busy state with a fresh cancellation source. Each then awaits the
 * batch adapter, applies the progress, closes the audit, and clears the shared busy fields in
 * finally. SignCoreAsync stores the request it builds on the item, and RetryCurrentAsync later
 * revalidates that request.
 */
using CodeSigner.App.Services;
using CodeSigner.Core.Worker;
using CodeSigner.Core.Signing;
using CodeSigner.Windows.Batch;

namespace CodeSigner.App.ViewModels;

public sealed partial class SigningWorkbenchViewModel
{
    /// <summary>
    /// Retries the current item through batchAdapter.ResumeAsync. Once an audit is open, every path
    /// ends it exactly once, as completed, cancelled or rejected. A rejection before the attempt
    /// starts leaves IsBusy untouched.
    /// </summary>
    public async Task RetryCurrentAsync()
    {
        QueueItemViewModel? retryItem = CurrentItem;
        // When no audit is opened, the method returns at once, before any state check or status
        // change.
        ActionAudit? audit = BeginActionAudit("retry", retryItem);
        if (audit is null)
        {
            return;
        }

        // State is checked after the audit opens, so a refused retry is still recorded as
        // invalid-state.
        if (!CanRetry() || retryItem is null)
        {
            EndActionAudit(audit, "rejected", "invalid-state");
            return;
        }

        // The request kept from an earlier SignCoreAsync run must still validate. Its ItemId
        // becomes activeBatchItemId, while ResumeAsync itself receives only the attempt.
        BatchItemRequest? request = await ValidateRetainedRequestAsync(retryItem);
        if (request is null)
        {
            StatusMessage = "无法重试当前签名文件项目，保留的原始请求已失效";
            FocusTargetAutomationId = retryItem.AutomationId;
            RefreshValidation();
            EndActionAudit(audit, "rejected", "stale-validation");
            return;
        }

        ExecutionAttemptContext attempt = BeginExecutionAttempt(retryItem);
        long observationId = StartWorkerObservation();
        // The volatile write makes the new observation id visible to other threads that read
        // activeBatchObservationId.
        Volatile.Write(ref activeBatchObservationId, observationId);
        activeOperation = new CancellationTokenSource();
        activeBatchItemId = request.ItemId;
        IsBusy = true;
        StatusMessage = "正在从原始文件重试失败或暂停的签名文件项目";
        try
        {
            BatchProgressUpdate update = await batchAdapter.ResumeAsync(
                attempt,
                retryFailed: true,
                activeOperation.Token);
            ApplyBatchProgress(update, observationId);
            CompleteExecutionAttempt(attempt);
            // UI updates run only while this observation is still the latest, so a result from a
            // superseded run does not overwrite status or focus.
            if (IsLatestWorkerObservation(observationId))
            {
                BatchItemReceipt? receipt = update.Receipt;
                // A NeedsMetadata receipt skips UpdateSummaryAndFocus, so status and focus stay as
                // ApplyBatchProgress left them.
                if (receipt is null || receipt.Code != BatchResultCode.NeedsMetadata)
                {
                    UpdateSummaryAndFocus();
                }
            }

            EndActionAudit(audit, "completed");
        }
        catch (OperationCanceledException)
        {
            if (IsLatestWorkerObservation(observationId))
            {
                StatusMessage = "重试已取消，原始文件保持不变";
                FocusTargetAutomationId = "SummaryRegion";
            }

            EndActionAudit(audit, "cancelled", "cancelled");
        }
        catch
        {
            EndActionAudit(audit, "rejected", "unexpected-failure");
            throw;
        }
        finally
        {
            // CompleteExecutionAttempt runs again here, so the cancelled and failing paths
            // complete the attempt too.
            CompleteExecutionAttempt(attempt);
            // The shared id is reset to 0 only if it still holds this observation, so a newer
            // run's id is kept.
            Interlocked.CompareExchange(ref activeBatchObservationId, 0L, observationId);
            activeOperation.Dispose();
            activeOperation = null;
            activeBatchItemId = null;
            IsBusy = false;
            RefreshCommands();
        }
    }

    /// <summary>
    /// Signs the current pending item. While queueCancellation is set, a call with
    /// allowQueueExecution false returns at once. Disposal or busy state also return silently,
    /// without an audit.
    /// </summary>
    private async Task SignCoreAsync(bool allowQueueExecution, CancellationToken cancellationToken)
    {
        QueueItemViewModel? signingItem = null;
        if (disposeRequested != 0 ||
            isBusy ||
            (queueCancellation is not null && !allowQueueExecution))
        {
            return;
        }

        cancellationToken.ThrowIfCancellationRequested();
        signingItem = CurrentItem;
        ActionAudit? audit = BeginActionAudit("sign", signingItem);
        if (audit is null)
        {
            return;
        }

        // Only a Pending item can be signed. Any other state refreshes validation against the
        // current certificate and is audited as invalid-state.
        if (signingItem is null || signingItem.State != BatchItemState.Pending)
        {
            RefreshValidation();
            EndActionAudit(audit, "rejected", "invalid-state");
            return;
        }

        // Other work can run during this await, so the item is checked again afterward. It must
        // still be current, still in Rows and still Pending, with no disposal requested and no
        // blocking reason from FirstBlocking.
        await InvalidateCurrentPreflightAsync();
        if (cancellationToken.IsCancellationRequested)
        {
            EndActionAudit(audit, "cancelled", "cancelled");
            cancellationToken.ThrowIfCancellationRequested();
        }
        RefreshValidation();
        if (!ReferenceEquals(CurrentItem, signingItem) ||
            !Rows.Contains(signingItem) ||
            signingItem.State != BatchItemState.Pending ||
            disposeRequested != 0 ||
            FirstBlocking(allowQueueExecution).Reason is not null)
        {
            EndActionAudit(audit, "rejected", "action-unavailable");
            return;
        }

        // A fresh GUID in N format, 32 hex digits with no hyphens, identifies this request.
        string requestId = Guid.NewGuid().ToString("N");
        var workerFallback = CaptureSdkSignToolFallback();
        SigningPlan plan = BuildSigningPlan(signingItem.File);
        var request = new BatchItemRequest(
            signingItem.ItemId,
            signingItem.File,
            SigningPlanJson.Serialize(plan),
            requestId,
            workerFallback);
        // The request is stored on the item, and RetryCurrentAsync later revalidates and resumes
        // from it.
        signingItem.RetainRequest(request);
        ExecutionAttemptContext attempt;
        attempt = BeginExecutionAttempt(signingItem);
        long observationId = StartWorkerObservation();
        Volatile.Write(ref activeBatchObservationId, observationId);
        activeOperation = new CancellationTokenSource();
        activeBatchItemId = signingItem.ItemId;
        IsBusy = true;
        StatusMessage = "正在签名：0 / 1 个签名文件项目";
        try
        {
            BatchProgressUpdate update = await batchAdapter.RunAsync(
                request,
                attempt,
                activeOperation.Token);
            ApplyBatchProgress(update, observationId);
            CompleteExecutionAttempt(attempt);
            if (IsLatestWorkerObservation(observationId))
            {
                BatchItemReceipt? receipt = update.Receipt;
                if (receipt is null || receipt.Code != BatchResultCode.NeedsMetadata)
                {
                    UpdateSummaryAndFocus();
                }
            }

            EndActionAudit(audit, "completed");
        }
        catch (OperationCanceledException)
        {
            if (IsLatestWorkerObservation(observationId))
            {
                StatusMessage = "签名已取消，原始文件保持不变";
                FocusTargetAutomationId = "SummaryRegion";
            }

            EndActionAudit(audit, "cancelled", "cancelled");
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            if (IsLatestWorkerObservation(observationId))
            {
                StatusMessage = "签名批次无法启动，导出诊断信息以查看失败详情";
                FocusTargetAutomationId = "SummaryRegion";
            }

            EndActionAudit(audit, "rejected", "unexpected-failure");
        }
        catch
        {
            EndActionAudit(audit, "rejected", "unexpected-failure");
            throw;
        }
        finally
        {
            CompleteExecutionAttempt(attempt);
            Interlocked.CompareExchange(ref activeBatchObservationId, 0L, observationId);
            activeOperation.Dispose();
            activeOperation = null;
            activeBatchItemId = null;
            IsBusy = false;
            RefreshCommands();
        }
    }
}
