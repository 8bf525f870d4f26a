/*
 * Runs one service task end to end and delivers its result. RunTaskCoreAsync skips tasks already
 * in RejectedTasks, takes the task unless it was passed in already taken, and defers correction
 * tasks and busy-register failures. Otherwise it runs a checks-upload over the requested date
 * period and builds a success or error output. It hands that output to
 * SendCompleteWithRetriesAsync, which sorts each KkmApiException by status into sent, probably
 * delivered, rejected or failed. The outcome then decides whether the task joins RejectedTasks or
 * the result is kept for a later resend.
 */
using System.Text.Json.Nodes;

namespace EvvoDex.Services.KkmApi
{
    public sealed partial class KkmService
    {
        /// <summary>
        /// Одна задача сервиса: взять (отложенная уже взята), коррекцию отложить, checks-upload
        /// выгрузить из папки архива и отправить итог с повторами; неотправленный итог — в досылку.
        /// </summary>
        private async Task<TaskOutcome> RunTaskCoreAsync(KkmApiClient client, KkmApiCredentials creds, string taskId,
            KktIdentity? live, bool? shiftOpenNow, CancellationToken ct, KkmTask? taken)
        {
            // A task whose result the service rejected is not run again in this process.
            if (RejectedTasks.Contains(taskId))
            {
                Log($"задача #{taskId} — сервис уже отверг её итог, повторно не выполняю.");
                return TaskOutcome.NotTaken;
            }
            // A non-null taken task is already held by this process, so it is not taken again;
            // taking is done only once per task on the service.
            var task = taken;
            if (task == null)
            {
                try { task = await client.TakeTaskAsync(creds, taskId, ct).ConfigureAwait(false); }
                catch (KkmApiException ex)
                {
                    Log($"задача #{taskId} не взята ({ex.StatusCode?.ToString() ?? "сеть"}): {Shorten(ex.Message)}");
                    return TaskOutcome.NotTaken;
                }
            }

            // Коррекции не проводятся: задача хранится отложенной, сервису итог не уходит.
            if (IsCorrectionTask(task.Type))
            {
                SaveDeferredTask(creds.Rnm, task);
                Log($"задача #{task.Id} ({task.Type}) отложена: {CorrectionDeferredText}.");
                return TaskOutcome.Deferred;
            }

            // The output starts as a success and is replaced wholesale in the general catch below
            // if any step fails.
            var output = new JsonObject { ["state"] = "success", ["type"] = task.Type, ["appVersion"] = AppVersion.Current };
            byte[]? file = null;
            string? fileName = null;
            PendingRebuild? rebuild = null;
            try
            {
                if (task.Type != "checks-upload") throw new KkmTaskException($"тип задачи «{task.Type}» не поддерживается");
                var input = JsonNode.Parse(task.RawInput);
                // Both dates must parse and from must not be after to; from equal to to is
                // accepted as a one-day period.
                if (ParseIsoDate(input?["from"]) is not { } from || ParseIsoDate(input?["to"]) is not { } to || from > to)
                    throw new KkmTaskException("в задаче нет периода from–to (yyyy-MM-dd)");
                var kkt = IdentityFor(creds, live);
                // The folder export runs on a pool thread; the same token cancels both the queued
                // work and the export.
                var r = await Task.Run(() => ChecksUploadTask.ExecuteFromFolder(kkt, from, to, _log, ct, shiftOpenNow), ct).ConfigureAwait(false);
                FillChecksUploadOutput(output, r);
                file = r.File;
                fileName = r.FileName;
                // The task's type, period, file name and raw input are kept so they can be stored
                // next to a result that could not be sent.
                rebuild = new PendingRebuild(task.Type, from, to, fileName, task.RawInput);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (KkmTaskException ex) when (ex.Message.Contains("занят", StringComparison.Ordinal))
            {
                // Касса занята — задача ждёт следующего опроса отложенной (она уже взята).
                SaveDeferredTask(creds.Rnm, task);
                // The busy case is recognised only by the substring «занят» in the message; the
                // task is already taken, so it is saved as deferred rather than reported.
                Log($"задача #{task.Id} — {ex.Message} Задачу откладываю.");
                return TaskOutcome.Deferred;
            }
            catch (Exception ex)
            {
                var reason = ex is KkmTaskException ? ex.Message : "внутренняя ошибка: " + ex.Message;
                Log($"задача #{task.Id} ({task.Type}) не выполнена: {reason}");
                // The file, file name and rebuild data are cleared so an error result never
                // carries an upload or data for rebuilding it.
                output = JsonNode.Parse(ErrorOutput(task.Type, Shorten(reason)))!.AsObject();
                output["appVersion"] = AppVersion.Current;
                file = null;
                fileName = null;
                rebuild = null;
            }

            var json = output.ToJsonString(OutputJsonOptions);
            var sent = await SendCompleteWithRetriesAsync(client, creds, task.Id, json, file, fileName, ct).ConfigureAwait(false);
            // From here the result is delivered or kept for the flush, so a deferred copy is dropped.
            DeleteDeferredTask(creds.Rnm, task.Id);
            switch (sent.Kind)
            {
                case CompleteKind.Sent:
                    Log($"задача #{task.Id} ({task.Type}) — итог отправлен: {Shorten(output["message"]?.ToString() ?? output["reason"]?.ToString() ?? "")}");
                    break;
                case CompleteKind.ProbablyDelivered:
                    Log($"задача #{task.Id} — сервис уже принял итог ({sent.Error!.StatusCode}): {Shorten(sent.Error.Message)}");
                    break;
                case CompleteKind.Rejected:
                    RejectedTasks.Add(task.Id);
                    // The flag tells the handler whether the rejected result carried a file.
                    await HandleRejectedResultAsync(client, creds, task.Id, task.Type, json, file != null, sent.Error!, ct).ConfigureAwait(false);
                    break;
                default:
                    // The task stays open on the service, so the next poll meets it again and the run ends there.
                    SavePendingResultEx(creds.Rnm, task.Id, json, file, fileName, rebuild, PendingReasonFor(sent));
                    SetState(StateError, $"итог задачи #{task.Id} не отправлен: {sent.Error?.Message} — отправлю повторно");
                    break;
            }
            // Done is returned even after a rejected or unsent result, because those cases are
            // already recorded here.
            return TaskOutcome.Done;
        }

        /// <summary>
        /// Отправка итога с повторами: 2xx — отправлен; 409 или «уже заверш»/«already» — вероятно,
        /// уже доставлен; 406/413 с файлом — отвергнут; сеть и 5xx — до networkAttempts попыток,
        /// 408/429 — до throttleAttempts; 401, 403 и прочие коды — сразу неудача.
        /// </summary>
        private async Task<CompleteOutcome> SendCompleteWithRetriesAsync(KkmApiClient client, KkmApiCredentials creds, string taskId,
            string output, byte[]? file, string? fileName, CancellationToken ct, bool reasonNet = false, int networkAttempts = 3, int throttleAttempts = 3)
        {
            // networkSeen starts from reasonNet and turns true once any attempt fails without an
            // HTTP status; it is reported in every outcome.
            var networkSeen = reasonNet;
            // Network or 5xx failures and 408/429 failures use separate counters. With the default
            // 3 and 3, mixing both kinds allows up to five calls, two retries of each kind before
            // a third failure of either kind ends the loop.
            int network = 0, throttle = 0;
            while (true)
            {
                try
                {
                    await client.CompleteTaskAsync(creds, taskId, output, file, fileName, ct).ConfigureAwait(false);
                    return new CompleteOutcome(CompleteKind.Sent, null, networkSeen);
                }
                catch (KkmApiException ex)
                {
                    if (LooksAlreadyCompleted(ex)) return new CompleteOutcome(CompleteKind.ProbablyDelivered, ex, networkSeen);
                    // A 406 or 413 counts as rejected only when a file was attached; without a
                    // file it falls through to the immediate-failure branch.
                    if (file != null && ex.StatusCode is 406 or 413) return new CompleteOutcome(CompleteKind.Rejected, ex, networkSeen);
                    int attempt;
                    if (ex.StatusCode is null or >= 500)
                    {
                        networkSeen |= ex.StatusCode is null;
                        // Worked example with networkAttempts 3: the first failure sets network to
                        // 1 and waits 2 s, the second sets it to 2 and waits 4 s, and the third
                        // reaches 3 and returns Failed.
                        if ((attempt = ++network) >= networkAttempts) return new CompleteOutcome(CompleteKind.Failed, ex, networkSeen);
                    }
                    else if (ex.StatusCode is 408 or 429)
                    {
                        if ((attempt = ++throttle) >= throttleAttempts) return new CompleteOutcome(CompleteKind.Failed, ex, networkSeen);
                    }
                    else return new CompleteOutcome(CompleteKind.Failed, ex, networkSeen);
                    // attempt + 1 is the number of the call about to be made.
                    Log($"задача #{taskId} — итог не принят ({ex.StatusCode?.ToString() ?? "сеть"}): {Shorten(ex.Message)}; повтор {attempt + 1}.");
                    // The wait grows linearly as 2 s times the attempt number, and cancellation
                    // during the wait ends the loop with an exception.
                    await Task.Delay(TimeSpan.FromSeconds(2 * attempt), ct).ConfigureAwait(false);
                }
            }
        }
    }
}
