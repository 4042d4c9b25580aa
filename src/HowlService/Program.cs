using System.Security.Principal;
using HowlService;
using Howl.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

static void Run(string[] args)
{
    using var worker = args is ["--inspect-authenticode", _]
        ? NativeAuthenticode.StartWorkerDeadline()
        : null;

    if (args.Length != 0 &&
        (!string.Equals(Environment.ProcessPath,
             Path.Combine(WindowsPipeIdentity.InstallationDirectory, "HowlService.exe"),
             StringComparison.OrdinalIgnoreCase)
         || !WindowsPipeIdentity.ValidateInstallation()))
    {
        throw new UnauthorizedAccessException("Используйте установленный помощник Howl.");
    }

    // Эти режимы возвращают результат до любых действий SCM.
    if (args is ["--inspect-authenticode", var inspectionHandle])
    {
        if (!NativeAuthenticode.AwaitWorkerRequest())
        {
            Environment.ExitCode = 1;
            return;
        }
        Environment.ExitCode = NativeAuthenticode.RunWorker(inspectionHandle);
        return;
    }

    if (args is ["--authorize-current-user"])
    {
        ServiceStorageSecurity.AuthorizeUser(WindowsIdentity.GetCurrent().User!.Value);
        return;
    }
    if (args is ["--authorize-user", var sid])
    {
        ServiceStorageSecurity.AuthorizeUser(sid);
        return;
    }

    if (args.Length != 0 ||
        !WindowsIdentity.GetCurrent().User!.IsWellKnown(WellKnownSidType.LocalSystemSid))
    {
        throw new UnauthorizedAccessException(
            "HowlService запускается диспетчером служб под SYSTEM.");
    }

    ServiceStorageSecurity.Ensure();
    ServiceProcessSecurity.EnableCurrentServiceImageQuery();

    var builder = Host.CreateApplicationBuilder(args);
    builder.Services.AddWindowsService(options =>
    {
        options.ServiceName = "HowlService";
    });

    builder.Services.AddSingleton<CoreProcess>();
    builder.Services.AddSingleton<KillSwitch>();
    builder.Services.AddSingleton<WatchdogHost>();
    builder.Services.AddHostedService<PipeServer>();

    var host = builder.Build();
    host.Run();
}
Run(args);

namespace HowlService
{
    /// <summary>
    /// Команды ядра, которые служба выполняет по запросам GUI, без установки и выбора движка.
    /// Заодно отдает GUI состояние вотчдога.
    /// </summary>
    public sealed class CoreCommands(CoreProcess core, WatchdogHost watchdog) : IServiceCommands
    {
        private readonly StartupAttempts _startupAttempts = new();
        private volatile string? _startupId;

        // Здесь это константа, а не параллельная проверка путей.
        public bool ReliabilitySupported => true;

        public ServiceResponse Status()
        {
            var status = core.PublishedStatus;
            return new ServiceResponse(true, status.IsRunning ? "running" : "stopped", status.Pid,
                Watchdog: watchdog.Enabled)
            {
                ReliabilitySupported = ReliabilitySupported,
                Reliability = ReliabilityState(),
                StartupSupported = true,
                StartupId = _startupId,
                CoreExitCode = status.LastExitCode
            };
        }

        /// <summary>
        /// Готовит проверенный staging обновления внутри защищенного хранилища службы.
        /// Процесс ядра и состояние watchdog не затрагиваются. Файлы настроек
        /// не входят в этот путь и не могут быть переданы или перезаписаны.
        /// </summary>
        public Task<ServiceResponse> PrepareUpdateAsync(
            ServiceRequest request,
            CancellationToken ct) => PrepareUpdateCoreAsync(request, null, ct);

        /// <summary>
        /// Progress-вариант подготовки: исполнитель может передать стадии и
        /// байты наружу, не меняя формат ответа службы.
        /// </summary>
        public Task<ServiceResponse> PrepareUpdateWithProgressAsync(
            ServiceRequest request,
            IProgress<UpdatePreparationProgress> progress,
            CancellationToken ct) => PrepareUpdateCoreAsync(request, progress, ct);

        private async Task<ServiceResponse> PrepareUpdateCoreAsync(
            ServiceRequest request,
            IProgress<UpdatePreparationProgress>? progress,
            CancellationToken ct)
        {
            if (request.Config is not null
                || request.Flag is not null
                || request.Lang is not null
                || request.UpdateVersion is null)
            {
                return new ServiceResponse(
                    false,
                    "stopped",
                    0,
                    Loc.T("err_update_manifest"),
                    true);
            }

            var update = await ProtectedUpdatePreparation.PrepareAsync(
                request.UpdateVersion,
                progress,
                ct);
            return Status() with { Update = update };
        }

        public async Task<ServiceResponse> ExecuteAsync(ServiceRequest request, CancellationToken ct)
            => request.Cmd switch
            {
                "start" when !string.IsNullOrWhiteSpace(request.Config)
                    => await StartAttemptAsync(request),
                "start" => new ServiceResponse(false, "stopped", 0, "start: пустой конфиг",
                    true),
                "stop" => await StopCoreAsync(),
                "cancel-startup" => await CancelStartupCoreAsync(request),
                "clearlogs" => ClearLogs(),
                "watchdog" => await SetWatchdogAsync(request.Flag),
                "killswitch" => SetKillSwitch(request.Flag),
                _ => new ServiceResponse(false, "stopped", 0, "неизвестная команда: " + request.Cmd,
                    true)
            };

        /// <summary>
        /// Слот отменяется в любой момент, в том числе пока команда ждет своей очереди.
        /// </summary>
        public void CancelStartup(ServiceRequest request) =>
            _startupAttempts.Cancel(request.StartupId, request.StartupExpires,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        private async Task<ServiceResponse> CancelStartupCoreAsync(ServiceRequest request)
        {
            if (!StartupAttempts.CanonicalId(request.StartupId))
                return new ServiceResponse(false, "stopped", 0,
                    Watchdog: true);

            CancelStartup(request);
            // Одна отмена только в слоте оставляла бы сессию ядра запущенной.
            if (_startupId == request.StartupId)
            {
                AppEventLog.Log("service-start",
                    "attempt=" + request.StartupId + "; cancellation=matching-session");
                await StopCoreAsync();
                _startupId = null;
            }
            else
            {
                AppEventLog.Log("service-start",
                    "attempt=" + request.StartupId + "; cancellation=no-matching-session");
            }

            // Свежий живой статус меняет отмененную попытку на восстановленный GUI.
            return Status();
        }

        private async Task<ServiceResponse> StartAttemptAsync(ServiceRequest request)
        {
            var startupId = request.StartupId;
            if (startupId is not null
                && !_startupAttempts.MayStart(startupId, request.StartupExpires,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))
                return new ServiceResponse(false, "stopped", 0,
                    Loc.T("err_friendly_timeout"), true);

            var timer = System.Diagnostics.Stopwatch.StartNew();
            AppEventLog.Log("service-start", $"attempt={startupId ?? "legacy"}; stage=prepare; result=begin");
            ServiceResponse response;
            try
            {
                response = await StartCoreAsync(request.Config!, request.Flag);
            }
            catch (Exception e)
            {
                StartupLog.Write(startupId ?? "legacy", "service-start", "failed; " + StartupLog.Failure(e),
                    timer.ElapsedMilliseconds);
                throw;
            }
            _startupId = startupId;
            // Попытку могли отменить или она истекла, пока ядро запускалось.
            // Не рекламируем такую сессию активной.
            if (startupId is not null
                && !_startupAttempts.MayStart(startupId, request.StartupExpires,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))
            {
                await StopCoreAsync();
                _startupId = null;
                return new ServiceResponse(false, "stopped", 0,
                    Loc.T("err_friendly_timeout"), true);
            }
            AppEventLog.Log("service-start",
                $"attempt={startupId ?? "legacy"}; pid={response.Pid}; elapsedMs={timer.ElapsedMilliseconds}; version={typeof(CoreCommands).Assembly.GetName().Version}");
            return response with { StartupSupported = true, StartupId = startupId };
        }

        /// <summary>
        /// Конфигурация, переданная GUI, всегда проходит через политику безопасности.
        /// </summary>
        private async Task<ServiceResponse> StartCoreAsync(string config, bool? watchdogEnabled)
        {
            config = PrivilegedConfigPolicy.Prepare(config, Path.GetDirectoryName(CoreProcess.ConfigPath));
            // Смена сети сначала закрывает сеанс рантайма. Позднее событие старого подключения
            // не может выбрать движок и продолжить поток. Нажатие GUI после этого является новым выбором.
            watchdog.Runtime?.NetworkChanged();
            // На время смены конфигурации вотчдог приостанавливается.
            var continuation = watchdog.IsContinuation(config);
            var previousConfig = continuation ? core.ReadSavedConfig() : null;
            await watchdog.PauseAsync();
            if (!continuation)
                watchdog.ReleaseKillSwitch();
            if (watchdogEnabled.HasValue)
                watchdog.SetEnabledFlag(watchdogEnabled.Value);
            var retainKillSwitch = continuation && watchdog.HoldKillSwitch();
            try
            {
                core.Start(config);
            }
            catch
            {
                // Ошибочный патч ядра не должен закрывать работающую заменяемую сессию.
                if (core.IsRunning)
                {
                    if (retainKillSwitch) watchdog.ReleaseKillSwitch();
                    watchdog.Resume();
                }
                throw;
            }
            if (retainKillSwitch)
                watchdog.ReleaseKillSwitch();
            if (continuation)
                watchdog.OnCoreContinued(ChangedTags(previousConfig, config));
            else
                watchdog.OnCoreStarted();
            return new ServiceResponse(true, "running", core.Pid, Watchdog: watchdog.Enabled);
        }

        private static IReadOnlyCollection<string> ChangedTags(string? previous, string next)
        {
            if (previous is null) return [];
            try
            {
                return NodeDiff.Compare(previous, next).Tags.ToList();
            }
            catch
            {
                return [];
            }
        }

        private ServiceResponse ClearLogs()
        {
            core.ClearLogs();
            return Status();
        }

        private async Task<ServiceResponse> StopCoreAsync()
        {
            // Намерение на отключение должно перекрыть гонку с обычным интервалом проверки.
            await watchdog.OnCoreStoppedAsync();
            core.Stop();
            return new ServiceResponse(true, "stopped", 0, Watchdog: watchdog.Enabled);
        }

        private async Task<ServiceResponse> SetWatchdogAsync(bool? enabled)
        {
            if (enabled is null)
                return new ServiceResponse(false, "stopped", 0, "watchdog: не передан флаг",
                    true);
            await watchdog.SetEnabledAsync(enabled.Value);
            return new ServiceResponse(true, core.IsRunning ? "running" : "stopped", core.Pid,
                Watchdog: watchdog.Enabled);
        }

        private ServiceResponse SetKillSwitch(bool? enabled)
        {
            if (enabled is null)
                return new ServiceResponse(false, "stopped", 0, "killswitch: не передан флаг",
                    true);
            watchdog.SetKillSwitchEnabled(enabled.Value);
            return new ServiceResponse(true, core.IsRunning ? "running" : "stopped", core.Pid,
                Watchdog: watchdog.Enabled);
        }

        public void InvalidateReliability() => watchdog.Runtime?.Stop();

        private ReliabilityResponse ReliabilityState()
        {
            var runtime = watchdog.Runtime;
            if (runtime is null)
                return new ReliabilityResponse
                {
                    Status = ReliabilityStatus.ServiceRequired,
                    Health = new HealthSnapshot(HealthState.ServiceRequired, HealthCause.RuntimeUnavailable,
                        HealthScope.Unknown, 0, 0, false)
                };

            return new ReliabilityResponse
            {
                Session = runtime.Session,
                Status = ReliabilityStatus.Ready,
                Health = runtime.Health,
                Recovery = runtime.Diagnostics.View(),
                SelectionFingerprint = runtime.SelectionFingerprint,
                PreferenceKnown = runtime.PreferenceKnown,
                Persisted = runtime.Persisted,
                TemporaryFallback = runtime.TemporaryFallback,
                ManualRevision = runtime.ManualRevision,
                ConfigGeneration = runtime.ConfigGeneration,
                NetworkGeneration = runtime.NetworkGeneration,
                ProfileId = runtime.ProfileId.Length == 0 ? null : runtime.ProfileId
            };
        }

        public ServiceResponse Reliability(ServiceRequest request, string? trustedPeer)
        {
            if (!ReliabilityProtocol.Validate(request, Environment.TickCount64)
                || watchdog.Runtime is not { } runtime || request.Reliability is not { } value)
                return new ServiceResponse(false, "stopped", 0, Watchdog: true)
                {
                    ReliabilitySupported = true,
                    Reliability = new ReliabilityResponse { Status = ReliabilityStatus.ServiceRequired }
                };
            if (value.Session != runtime.Session)
                return new ServiceResponse(false, "stopped", 0, Watchdog: true)
                {
                    ReliabilitySupported = true,
                    Reliability = ReliabilityState() with { Status = ReliabilityStatus.StaleSession }
                };
            if (value.Operation == ReliabilityOperation.Preference && request.Cmd == "reliability-submit")
            {
                var seeded = runtime.SeedPreference(value.ProfileId ?? "", value.Target!,
                    value.PreferenceRevision, value.ExpectedManualRevision);
                return new ServiceResponse(seeded, "stopped", 0, Watchdog: true)
                {
                    ReliabilitySupported = true,
                    Reliability = ReliabilityState() with
                    {
                        Status = seeded ? ReliabilityStatus.Ready : ReliabilityStatus.StaleSession
                    }
                };
            }
            var operation = request.Cmd == "reliability-poll"
                ? runtime.Poll(trustedPeer, value.Session, value.Token!)
                : request.Cmd == "reliability-cancel"
                    ? runtime.Cancel(trustedPeer, value.Session, value.Token!)
                    : value.Operation is ReliabilityOperation.Select or ReliabilityOperation.RawVerify
                        ? runtime.SubmitSelect(trustedPeer, value.Session,
                            Guid.ParseExact(value.RequestId!, "N"), value.CreatedAtMs,
                            value.Group ?? "Howl", value.Target!,
                            value.Operation == ReliabilityOperation.RawVerify, value.Expected)
                        : runtime.SubmitProbe(trustedPeer, value.Session,
                            Guid.ParseExact(value.RequestId!, "N"), value.CreatedAtMs, value.Target!,
                            value.Operation == ReliabilityOperation.FetchProbe ? ProbePurpose.FetchVerification
                                : value.Operation == ReliabilityOperation.NoResidueVerify ? ProbePurpose.NoResidueVerification
                                    : ProbePurpose.Diagnostic);
            var status = operation.Status switch
            {
                ProbeOperationStatus.Completed => ReliabilityStatus.Ready,
                ProbeOperationStatus.NotCompleted => ReliabilityStatus.NotCompleted,
                ProbeOperationStatus.Queued or ProbeOperationStatus.Running => ReliabilityStatus.Pending,
                ProbeOperationStatus.Cancelled => ReliabilityStatus.Cancelled,
                ProbeOperationStatus.Stale => ReliabilityStatus.StaleSession,
                _ => ReliabilityStatus.ServiceRequired
            };
            return new ServiceResponse(status is ReliabilityStatus.Pending or ReliabilityStatus.Ready,
                "stopped", 0, Watchdog: true)
            {
                ReliabilitySupported = true,
                Reliability = ReliabilityState() with
                {
                    Token = operation.Token,
                    Status = status,
                    Delay = operation.Value?.Delay ?? 0,
                    Selected = operation.Value?.Selected ?? false
                }
            };
        }
    }
}
