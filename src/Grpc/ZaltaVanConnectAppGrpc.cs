/*
 * Gives gRPC clients access to the service's profile storage, settings, feedback archive workflow
 * and license store, passing each call to the shared ZaltaVanAppService. Every handler except
 * RpcGetServiceConfig first checks a Prohibit flag on Settings.Default and throws PermissionDenied
 * before doing any work. Profile and license operations report failures through a Status and
 * Message in the reply instead of throwing. Config validation and feedback download throw
 * RpcException instead. Feedback is a sequence of calls (Start, Build, poll GetStatus, then
 * Download or Send, then Finish, with Cancel possible meanwhile), all working on whatever feedback
 * manager the app service hands out; nothing here enforces that order.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using static ZaltaVan.App.Service.Nlog.CommonLoggers;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using ZaltaVan.App.Service.Feedback;
using ZaltaVan.App.Service.Licensing;
using ZaltaVanGrpcAPI;
using ZaltaVan.Connect.Service.Properties;
using Empty = Google.Protobuf.WellKnownTypes.Empty;
using Timestamp = Google.Protobuf.WellKnownTypes.Timestamp;

namespace ZaltaVan.App.Service.Grpc;

/// <summary>
/// The gRPC server implementation built on the generated ZaltaVanGrpcAppBase, with a primary
/// constructor taking the app service and a logger. Any RPC not overridden here keeps the generated
/// base behaviour, which answers clients with Unimplemented.
/// </summary>
public class ZaltaVanConnectAppGrpc(ZaltaVanAppService appService, ILogger<WindowsBackgroundService> logger) : ZaltaVanGrpcApp.ZaltaVanGrpcAppBase
{
    /// <summary>
    /// The single back end for profiles, settings, the feedback manager and the license manager; no
    /// handler keeps state of its own between calls.
    /// </summary>
    private readonly ZaltaVanAppService _appService = appService;
    /// <summary>
    /// Used only by the feedback handlers, alongside AppLogger, to record that no feedback manager
    /// was available.
    /// </summary>
    private readonly ILogger _logger = logger;

    /// <summary>
    /// Returns the contents of _appService.Profiles copied into the reply's repeated list field. An
    /// empty collection gives an empty list, not an error.
    /// </summary>
    public override Task<RpcProtoGetProfileListResporse> RpcGetProfileList(Empty request, ServerCallContext context)
    {
        AppLogger.Info("Listing profiles");

        // The request is logged before this gate, so refused listing attempts still appear in the
        // log.
        if (Settings.Default.ProhibitProfileListing)
        {
            AppLogger.Info("[GRPC] Profiles listing is prohibited");
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Profiles listing is prohibited"));
        }

        var list = _appService.Profiles;
        var response = new RpcProtoGetProfileListResporse();
        response.List.AddRange(list);

        return Task.FromResult(response);
    }

    /// <summary>
    /// The only handler with no Prohibit gate. It reads the stored settings once through
    /// ReadSettings and copies them field by field. A new setting reaches clients only if it is
    /// added both here and to the assignment lambda in RpcSetServiceConfig.
    /// </summary>
    public override Task<RpcProtoServiceConfig> RpcGetServiceConfig(Empty request, ServerCallContext context)
    {
        var settings = _appService.ReadSettings();

        // LastUpdateCheck goes through ToUniversalTime because Timestamp.FromDateTime only accepts
        // UTC DateTime values. RpcSetServiceConfig converts back with ToLocalTime. InstanceID is
        // sent as a string and is never written back by the setter.
        var response = new RpcProtoServiceConfig
        {
            InstanceID = settings.InstanceID.ToString(),
            AutoConnect = settings.AutoConnect,
            ActiveConfig = settings.ActiveConfig,
            VirtualAdapterMode = settings.VirtualAdapterMode,
            ConnectionTimeout = settings.ConnectionTimeout,
            AutoUpdate = settings.AutoUpdate,
            LogLevel = settings.LogLevel,
            LogLimit = settings.LogLimit,
            Reconnect = settings.Reconnect,
            LastUpdateCheck = Timestamp.FromDateTime(settings.LastUpdateCheck.ToUniversalTime()),
            UpdateCheckSchedule = settings.UpdateCheckSchedule,
            EnableJunkPackets = settings.EnableJunkPackets,
            OverrideJunkPacketsSettings = settings.OverrideJunkPacketsSettings,
            Jc = settings.Jc,
            Jd = settings.Jd,
            Jmin = settings.Jmin,
            Jmax = settings.Jmax,
            Id = settings.Id,
            Ip = settings.Ip,
            Ib = settings.Ib,
            TCPSocketTermination = settings.TCPSocketTermination,
            BypassLanTraffic = settings.BypassLanTraffic,
            EnableKillSwitch = settings.EnableKillSwitch,
            KillSwitchPreserveLock = settings.KillSwitchPreserveLock,
            EnableSplitTunnelingGlobally = settings.EnableSplitTunnelingGlobally,
            OverrideSplitTunnelingSettings = settings.OverrideSplitTunnelingSettings,
            EnableAnalytics = settings.EnableAnalytics,
            DisableGettingExternalIp = settings.DisableGettingExternalIp,
            EncryptProfiles = settings.EncryptProfiles,
            AllowedIPs = settings.AllowedIPs,
            DisallowedIPs = settings.DisallowedIPs,
            AllowedApps = settings.AllowedApps,
            DisallowedApps = settings.DisallowedApps,
        };

        return Task.FromResult(response);
    }

    /// <summary>
    /// Validates and clamps the request, then overwrites every stored setting from it. Because
    /// proto3 scalar fields read as false, 0 or "" when the client leaves them out, a partial
    /// request resets omitted settings to those defaults. The exceptions are LastUpdateCheck, which
    /// keeps its old value when absent, and InstanceID, which is never touched.
    /// </summary>
    public override Task<RpcProtoSetServiceConfigResponse> RpcSetServiceConfig(RpcProtoServiceConfig request, ServerCallContext context)
    {
        if (Settings.Default.ProhibitConfigUpdate)
        {
            AppLogger.Info("[GRPC] Config update is prohibited");
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Config update is prohibited"));
        }

        // Rejects a request in which the active config, log limit and all four allow/deny lists
        // are all empty or zero. A single populated field, such as LogLimit = 1 with everything
        // else empty, is enough to pass. The check runs before clamping, so LogLimit = 5000 passes
        // here and is reduced to 1000 below.
        if (string.IsNullOrEmpty(request.ActiveConfig) && request.LogLimit == 0 &&
            string.IsNullOrEmpty(request.AllowedIPs) && string.IsNullOrEmpty(request.DisallowedIPs) &&
            string.IsNullOrEmpty(request.AllowedApps) && string.IsNullOrEmpty(request.DisallowedApps))
        {
            AppLogger.Error("[SetServiceConfig] Zero config is not allowed");
            throw new RpcException(new Status(StatusCode.InvalidArgument, "Zero config is not allowed"));
        }

        // Nothing later changes this value, so every reply that gets this far reports SrvSuccess.
        // A failure inside WriteSettings or ReloadAndUpdateConfig reaches the client as an
        // exception, not as a status code.
        var status = SrvOperationStatus.SrvSuccess;

        // Only an upper bound is enforced, and it is applied by editing the request in place. A
        // request with 300 is stored as 120. Values at or below 120, including 0, pass unchanged.
        if (request.ConnectionTimeout > 120)
        {
            AppLogger.Error($"[SetServiceConfig] request.ConnectionTimeout > 120: {request.ConnectionTimeout}. Resetting to 120");
            request.ConnectionTimeout = 120;
        }

        // Accepts only 0, 1, 2, 4, 255 and -1; any other value is replaced by 0. For example, 3
        // becomes 0 and 4 stays 4.
        if (request.LogLevel is not 0 and not 1 and not 2 and not 4 and not 255 and not -1)
        {
            AppLogger.Error($"[SetServiceConfig] Invalid log level: {request.LogLevel}. Resetting to 0");
            request.LogLevel = 0;
        }

        // As with the timeout, only the upper end is clamped: 5000 becomes 1000, while 0 or
        // negative values pass through unchanged.
        if (request.LogLimit > 1000)
        {
            AppLogger.Error($"[SetServiceConfig] Invalid log limit: {request.LogLimit}. Resetting to 1000");
            request.LogLimit = 1000;
        }

        // Logged after the clamps above have edited the request, so the log shows the values that
        // will actually be stored, including the full allow/deny lists.
        AppLogger.Info($"Setting new config: {request}");

        // All assignments happen inside one WriteSettings callback, so the app service applies the
        // whole request as a single update instead of field by field from here.
        _appService.WriteSettings(s =>
        {
            s.AutoConnect = request.AutoConnect;
            s.ActiveConfig = request.ActiveConfig;
            s.VirtualAdapterMode = request.VirtualAdapterMode;
            s.ConnectionTimeout = request.ConnectionTimeout;
            s.AutoUpdate = request.AutoUpdate;
            s.LogLevel = request.LogLevel;
            s.LogLimit = request.LogLimit;
            s.Reconnect = request.Reconnect;
            // A missing Timestamp message reads as null, so the stored value is kept. A present
            // one is converted from UTC back to local time to match how RpcGetServiceConfig
            // produced it.
            s.LastUpdateCheck = request.LastUpdateCheck?.ToDateTime().ToLocalTime() ?? s.LastUpdateCheck;
            s.UpdateCheckSchedule = request.UpdateCheckSchedule;
            s.EnableJunkPackets = request.EnableJunkPackets;
            s.OverrideJunkPacketsSettings = request.OverrideJunkPacketsSettings;
            s.Jc = request.Jc;
            s.Jd = request.Jd;
            s.Jmin = request.Jmin;
            s.Jmax = request.Jmax;
            s.Id = request.Id;
            s.Ip = request.Ip;
            s.Ib = request.Ib;
            s.TCPSocketTermination = request.TCPSocketTermination;
            s.BypassLanTraffic = request.BypassLanTraffic;
            s.EnableKillSwitch = request.EnableKillSwitch;
            s.KillSwitchPreserveLock = request.KillSwitchPreserveLock;
            s.EnableSplitTunnelingGlobally = request.EnableSplitTunnelingGlobally;
            s.OverrideSplitTunnelingSettings = request.OverrideSplitTunnelingSettings;
            s.EnableAnalytics = request.EnableAnalytics;
            s.DisableGettingExternalIp = request.DisableGettingExternalIp;
            s.EncryptProfiles = request.EncryptProfiles;
            s.AllowedIPs = request.AllowedIPs;
            s.DisallowedIPs = request.DisallowedIPs;
            s.AllowedApps = request.AllowedApps;
            s.DisallowedApps = request.DisallowedApps;
        });
        // Applies the analytics choice to the process-wide Sentry switch immediately, next to
        // persisting it in settings.
        Sentry.SentrySupport.IsEnabled = request.EnableAnalytics;
        // Called only after the new values have been written, so the reload works from this
        // request's settings.
        _appService.ReloadAndUpdateConfig();

        var response = new RpcProtoSetServiceConfigResponse
        {
            Status = (int)status
        };

        return Task.FromResult(response);
    }

    /// <summary>
    /// Returns a profile's text body. Status 0 with the body means success; on failure the body
    /// stays empty and Status plus Message describe the error. This uses the same loading call as
    /// RpcExportProfile, but a different Prohibit flag and log prefix.
    /// </summary>
    public override Task<RpcGetProfileResponse> RpcGetProfile(RpcGetProfileRequest request, ServerCallContext context)
    {
        var body = string.Empty;
        var status = 0;
        var message = string.Empty;

        AppLogger.Info("Reading profile " + request.Profile);

        if (Settings.Default.ProhibitProfileReading)
        {
            AppLogger.Info("[GRPC] Profile reading is prohibited");
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Profile reading is prohibited"));
        }

        // The FileNotFoundException handler must come before the general Exception handler so that
        // a missing profile maps to SrvProfileNotFound instead of SrvInternalError. Every other
        // exception becomes SrvInternalError, with the exception text as Message.
        try
        {
            body = _appService.LoadProfileToString(request.Profile);
        }
        catch (FileNotFoundException e)
        {
            AppLogger.Error("Getting profile " + request.Profile + " failed. File not found");
            status = (int)SrvOperationStatus.SrvProfileNotFound;
            message = e.Message;
        }
        catch (Exception e)
        {
            AppLogger.Error("Getting profile " + request.Profile + " failed. Error=" + e.Message);
            status = (int)SrvOperationStatus.SrvInternalError;
            message = e.Message;
        }

        // Status stays 0 and Message stays empty unless a catch block ran.
        var response = new RpcGetProfileResponse
        {
            Status = status,
            ProfileBody = body,
            Message = message
        };

        return Task.FromResult(response);
    }

    /// <summary>
    /// Saves the body text under the given profile name. It follows the same pattern as the other
    /// profile handlers: the Prohibit gate throws, while storage errors come back as
    /// SrvProfileNotFound or SrvInternalError in the reply, not as RPC failures.
    /// </summary>
    public override Task<RpcSetProfileResponse> RpcSetProfile(RpcSetProfileRequest request, ServerCallContext context)
    {
        var status = 0;
        var message = string.Empty;

        AppLogger.Info("Saving profile " + request.Profile);

        if (Settings.Default.ProhibitProfileSaving)
        {
            AppLogger.Info("[GRPC] Profile saving is prohibited");
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Profile saving is prohibited"));
        }

        try
        {
            AppLogger.Info("Updating profile " + request.Profile);
            _appService.SaveProfileFromString(request.Profile, request.ProfileBody);
        }
        catch (FileNotFoundException e)
        {
            AppLogger.Error("Failed to update " + request.Profile + ". File not found");
            status = (int)SrvOperationStatus.SrvProfileNotFound;
            message = e.Message;
        }
        catch (Exception e)
        {
            AppLogger.Error("Failed to update " + request.Profile + ". Error=" + e.Message);
            status = (int)SrvOperationStatus.SrvInternalError;
            message = e.Message;
        }

        var response = new RpcSetProfileResponse
        {
            Status = status,
            Message = message
        };

        return Task.FromResult(response);
    }

    /// <summary>
    /// Deletes a profile through the app service. A missing profile is reported as
    /// SrvProfileNotFound in the reply. The client must check Status, because the call itself
    /// succeeds either way.
    /// </summary>
    public override Task<RpcRemoveProfileResponse> RpcRemoveProfile(RpcRemoveProfileRequest request, ServerCallContext context)
    {
        var status = 0;
        var message = string.Empty;

        AppLogger.Info("Removing profile " + request.Profile);

        if (Settings.Default.ProhibitProfileDeletion)
        {
            AppLogger.Info("[GRPC] Profile deletion is prohibited");
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Profile deletion is prohibited"));
        }

        try
        {
            AppLogger.Info("Removing profile " + request.Profile);
            _appService.RemoveProfile(request.Profile);
        }
        catch (FileNotFoundException e)
        {
            AppLogger.Error("Failed to remove " + request.Profile + ". File not found");
            status = (int)SrvOperationStatus.SrvProfileNotFound;
            message = e.Message;
        }
        catch (Exception e)
        {
            AppLogger.Error("Failed to remove " + request.Profile + ". Error=" + e.Message);
            status = (int)SrvOperationStatus.SrvInternalError;
            message = e.Message;
        }

        var response = new RpcRemoveProfileResponse
        {
            Status = status,
            Message = message
        };

        return Task.FromResult(response);
    }

    /// <summary>
    /// Asks the app service to make a copy of the named profile. The request carries only the
    /// source name; how the copy is named is up to the app service.
    /// </summary>
    public override Task<RpcDuplicateProfileResponse> RpcDuplicateProfile(RpcDuplicateProfileRequest request, ServerCallContext context)
    {
        var status = 0;
        var message = string.Empty;

        AppLogger.Info("Duplicating profile " + request.Profile);

        if (Settings.Default.ProhibitProfileDuplication)
        {
            AppLogger.Info("[GRPC] Profile duplication is prohibited");
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Profile duplication is prohibited"));
        }

        try
        {
            AppLogger.Info("Duplicating profile " + request.Profile);
            _appService.DuplicateProfile(request.Profile);
        }
        catch (FileNotFoundException e)
        {
            AppLogger.Error("Failed to duplicate " + request.Profile + ". File not found");
            status = (int)SrvOperationStatus.SrvProfileNotFound;
            message = e.Message;
        }
        catch (Exception e)
        {
            AppLogger.Error("Failed to duplicate " + request.Profile + ". Error=" + e.Message);
            status = (int)SrvOperationStatus.SrvInternalError;
            message = e.Message;
        }

        var response = new RpcDuplicateProfileResponse
        {
            Status = status,
            Message = message
        };

        return Task.FromResult(response);
    }

    /// <summary>
    /// Hands the supplied name and body to ImportProfile. It is gated separately from RpcSetProfile
    /// by ProhibitProfileImport, so a deployment can allow one and block the other.
    /// </summary>
    public override Task<RpcImportProfileResponse> RpcImportProfile(RpcImportProfileRequest request, ServerCallContext context)
    {
        var status = 0;
        var message = string.Empty;

        AppLogger.Info("Importing profile " + request.Profile);

        if (Settings.Default.ProhibitProfileImport)
        {
            AppLogger.Info("[GRPC] Profile import is prohibited");
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Profile import is prohibited"));
        }

        try
        {
            AppLogger.Info("Importing profile " + request.Profile);
            _appService.ImportProfile(request.Profile, request.ProfileBody);
        }
        catch (FileNotFoundException e)
        {
            AppLogger.Error("Failed to import " + request.Profile + ". File not found");
            status = (int)SrvOperationStatus.SrvProfileNotFound;
            message = e.Message;
        }
        catch (Exception e)
        {
            AppLogger.Error("Failed to import " + request.Profile + ". Error=" + e.Message);
            status = (int)SrvOperationStatus.SrvInternalError;
            message = e.Message;
        }

        var response = new RpcImportProfileResponse
        {
            Status = status,
            Message = message
        };

        return Task.FromResult(response);
    }

    /// <summary>
    /// Identical to RpcGetProfile apart from the ProhibitProfileExport gate and the "[Export]" log
    /// prefix. Both call LoadProfileToString, so exported text matches what RpcGetProfile returns.
    /// </summary>
    public override Task<RpcGetProfileResponse> RpcExportProfile(RpcGetProfileRequest request, ServerCallContext context)
    {
        var body = string.Empty;
        var status = 0;
        var message = string.Empty;

        AppLogger.Info("Exporting profile " + request.Profile);

        if (Settings.Default.ProhibitProfileExport)
        {
            AppLogger.Info("[GRPC] Profile exporting is prohibited");
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Profile exporting is prohibited"));
        }

        try
        {
            body = _appService.LoadProfileToString(request.Profile);
        }
        catch (FileNotFoundException e)
        {
            AppLogger.Error("[Export] Getting profile " + request.Profile + " failed. File not found");
            status = (int)SrvOperationStatus.SrvProfileNotFound;
            message = e.Message;
        }
        catch (Exception e)
        {
            AppLogger.Error("[Export] Getting profile " + request.Profile + " failed. Error=" + e.Message);
            status = (int)SrvOperationStatus.SrvInternalError;
            message = e.Message;
        }

        var response = new RpcGetProfileResponse
        {
            Status = status,
            ProfileBody = body,
            Message = message
        };

        return Task.FromResult(response);
    }

    /// <summary>
    /// Renames Profile to NewName. Only a FileNotFoundException becomes SrvProfileNotFound; any
    /// other failure reported by RenameProfile becomes SrvInternalError.
    /// </summary>
    public override Task<RpcRenameProfileResponse> RpcRenameProfile(RpcRenameProfileRequest request, ServerCallContext context)
    {
        var status = 0;
        var message = string.Empty;

        AppLogger.Info("Renaming profile " + request.Profile + " to " + request.NewName);

        if (Settings.Default.ProhibitProfileRenaming)
        {
            AppLogger.Info("[GRPC] Profile renaming is prohibited");
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Profile renaming is prohibited"));
        }

        try
        {
            AppLogger.Info("Renaming profile " + request.Profile + " to " + request.NewName);
            _appService.RenameProfile(request.Profile, request.NewName);
        }
        catch (FileNotFoundException e)
        {
            AppLogger.Error("Failed to rename " + request.Profile + ". File not found");
            status = (int)SrvOperationStatus.SrvProfileNotFound;
            message = e.Message;
        }
        catch (Exception e)
        {
            AppLogger.Error($"Failed to rename {request.Profile} to {request.NewName}. Error={e.Message}");
            status = (int)SrvOperationStatus.SrvInternalError;
            message = e.Message;
        }

        var response = new RpcRenameProfileResponse
        {
            Status = status,
            Message = message
        };

        return Task.FromResult(response);
    }

    /// <summary>
    /// Begins a feedback session by dropping any previous feedback manager and fetching the current
    /// one. The reply is Empty whether or not a manager was obtained, so a client learns of a
    /// missing manager only from later calls.
    /// </summary>
    public override Task<Empty> RpcFeedbackStart(Empty request, ServerCallContext context)
    {
        AppLogger.Info("Start feedback building");

        if (Settings.Default.ProhibitFeedback)
        {
            AppLogger.Info("[GRPC] Feedback is prohibited");
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Feedback is prohibited"));
        }

        AppLogger.Info("Start feedback preparation");

        // Releasing first means the following GetFeedbackManager call does not return the manager
        // left over from an earlier session.
        _appService.ReleaseFeedbackManager();

        var feedbackManager = _appService.GetFeedbackManager();
        // Only logged. No status is returned here, and RpcFeedbackBuild reports SrvInternalError
        // if the manager is still missing.
        if (feedbackManager == null)
        {
            _logger.LogError("[RpcFeedbackStart] Feedback manager is not available");
            AppLogger.Error("[RpcFeedbackStart] Feedback manager is not available.");
        }

        return Task.FromResult(new Empty());
    }

    /// <summary>
    /// Starts building the feedback archive and returns immediately. Status 0 means the build was
    /// requested, not that it finished; clients poll RpcFeedbackGetStatus for Progress and
    /// Finished.
    /// </summary>
    public override Task<RpcFeedbackBuildResponse> RpcFeedbackBuild(RpcFeedbackBuildRequest request, ServerCallContext context)
    {
        AppLogger.Info("Building feedback");

        if (Settings.Default.ProhibitFeedback)
        {
            AppLogger.Info("[GRPC] Feedback is prohibited");
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Feedback is prohibited"));
        }

        AppLogger.Info("[RpcFeedbackBuild] Start building feedback");

        var response = new RpcFeedbackBuildResponse();
        var feedbackManager = _appService.GetFeedbackManager();
        if (feedbackManager == null)
        {
            response.Status = (int)SrvOperationStatus.SrvInternalError;
            _logger.LogError("Feedback manager is not available");
            AppLogger.Error("[RpcFeedbackBuild] Feedback manager is not available.");
        }
        else
        {
            AppLogger.Info($"Request feedback archive building (includeLogs={request.IncludeLogs} includeDumps={request.IncludeDumps}).");
            // The returned task is discarded, not awaited, so the RPC does not wait for archiving.
            // Progress and errors are visible only through the manager's properties read in
            // RpcFeedbackGetStatus.
            _ = feedbackManager.BuildFeedbackAsync(request.IncludeLogs, request.IncludeDumps, request.AppDataDirectory, request.AppTempDirectory);
            response.Status = 0;
        }

        return Task.FromResult(response);
    }

    /// <summary>
    /// Requests that the manager send the feedback, with the sender's name, email, message and
    /// attachment choice. Like Build, it returns Status 0 as soon as the send has started, not when
    /// it completes.
    /// </summary>
    public override Task<RpcFeedbackSendResponse> RpcFeedbackSend(RpcFeedbackSendRequest request, ServerCallContext context)
    {
        AppLogger.Info("Sending feedback");

        if (Settings.Default.ProhibitFeedback)
        {
            AppLogger.Info("[GRPC] Feedback is prohibited");
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Feedback is prohibited"));
        }

        AppLogger.Info("[RpcFeedbackSend] Sending feedback");

        var response = new RpcFeedbackSendResponse();
        var feedbackManager = _appService.GetFeedbackManager();
        if (feedbackManager == null)
        {
            response.Status = (int)SrvOperationStatus.SrvInternalError;
            _logger.LogError("Feedback manager is not available");
            AppLogger.Error("[RpcFeedbackSend] Feedback manager is not available.");
        }
        else
        {
            AppLogger.Info("[RpcFeedbackSend] Request sending feedback to the web server.");
            // The instance id comes from Settings.Default, not from the request, so clients cannot
            // choose which instance the feedback is attributed to.
            _ = feedbackManager.SendFeedbackAsync(request.Name, request.Email, Settings.Default.InstanceID.ToString(), request.Message, request.IncludeAttachment);
            response.Status = 0;
        }

        return Task.FromResult(response);
    }

    /// <summary>
    /// Polled by clients while a build or send runs. It reports the manager's current flags and
    /// progress without changing them. SrvInternalError means no manager is available;
    /// SrvStatusUnsuccessful means the manager reports failure.
    /// </summary>
    public override Task<RpcFeedbackStatus> RpcFeedbackGetStatus(Empty request, ServerCallContext context)
    {
        if (Settings.Default.ProhibitFeedback)
        {
            AppLogger.Info("[GRPC] Feedback is prohibited");
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Feedback is prohibited"));
        }

        var response = new RpcFeedbackStatus();
        var feedbackManager = _appService.GetFeedbackManager();
        if (feedbackManager == null)
        {
            response.Status = (int)SrvOperationStatus.SrvInternalError;
            _logger.LogError("Feedback manager is not available");
            AppLogger.Error("[RpcFeedbackGetStatus] Feedback manager is not available.");
        }
        else
        {
            if (feedbackManager.IsCancelled)
            {
                AppLogger.Error("[RpcFeedbackGetStatus] Feedback operation was canceled.");
            }
            if (feedbackManager.IsCompleted)
            {
                AppLogger.Error("[RpcFeedbackGetStatus] Feedback operation was completed.");
            }

            // Copied on every poll regardless of state, so a running operation returns Finished
            // false and Status 0. Clients must read Finished, not Status alone, to know when to
            // stop polling.
            response.Finished = feedbackManager.IsCompleted;
            response.Canceled = feedbackManager.IsCancelled;
            response.Progress = feedbackManager.Progress;
            response.Message = feedbackManager.ErrorMessage;
            response.FileSize = feedbackManager.FeedbackFileSize;
            // IsFailed is the only input to Status here. A cancelled operation that the manager
            // does not also mark as failed still reports Status 0, with Canceled set to true.
            if (feedbackManager.IsFailed)
            {
                AppLogger.Error("[RpcFeedbackGetStatus] Feedback operation was failed.");
                response.Status = (int)SrvOperationStatus.SrvStatusUnsuccessful;
            }
            else
            {
                AppLogger.Info("[RpcFeedbackGetStatus] Feedback operation succeeded.");
                response.Status = 0;
            }
        }

        return Task.FromResult(response);
    }

    /// <summary>
    /// Ends a feedback session by releasing the manager. The next RpcFeedbackStart begins with a
    /// fresh GetFeedbackManager call.
    /// </summary>
    public override Task<Empty> RpcFeedbackFinish(Empty request, ServerCallContext context)
    {
        if (Settings.Default.ProhibitFeedback)
        {
            AppLogger.Info("[GRPC] Feedback is prohibited");
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Feedback is prohibited"));
        }

        _appService.ReleaseFeedbackManager();

        return Task.FromResult(new Empty());
    }

    /// <summary>
    /// Forwards a cancel request to the current manager. It always replies Empty, even when no
    /// manager exists; the effect shows up later through the Canceled field of
    /// RpcFeedbackGetStatus.
    /// </summary>
    public override Task<Empty> RpcFeedbackCancel(Empty request, ServerCallContext context)
    {
        AppLogger.Info("Cancel feedback operation");

        if (Settings.Default.ProhibitFeedback)
        {
            AppLogger.Info("[GRPC] Feedback is prohibited");
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Feedback is prohibited"));
        }

        AppLogger.Info("[RpcFeedbackCancel] Canceling feedback operation.");

        var feedbackManager = _appService.GetFeedbackManager();
        if (feedbackManager == null)
        {
            _logger.LogError("Feedback manager is not available");
            AppLogger.Error("[RpcFeedbackCancel] Feedback manager is not available.");
        }
        else
        {
            feedbackManager.Cancel();
        }

        return Task.FromResult(new Empty());
    }

    /// <summary>
    /// Streams the finished feedback archive file to the client in chunks. Unlike the other
    /// feedback calls, problems are thrown as RpcException: Internal when there is no manager,
    /// NotFound when the file is absent.
    /// </summary>
    public override async Task RpcFeedbackDownload(Empty request,
        IServerStreamWriter<RpcFeedbackDownloadChunk> responseStream,
        ServerCallContext context)
    {
        AppLogger.Info("Downloading feedback");

        if (Settings.Default.ProhibitFeedback)
        {
            AppLogger.Info("[GRPC] Feedback is prohibited");
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Feedback is prohibited"));
        }

        AppLogger.Info("[RpcFeedbackDownload] Starting feedback download.");

        var feedbackManager = _appService.GetFeedbackManager();
        if (feedbackManager == null)
        {
            _logger.LogError("Feedback manager is not available");
            AppLogger.Error("[RpcFeedbackDownload] Feedback manager is not available.");
            throw new RpcException(new Status(StatusCode.Internal, "Feedback manager is not available"));
        }
        else
        {
            var path = feedbackManager.FeedbackFileName;
            // Checks the file named by the manager exists before opening it. Otherwise the
            // NotFound status would be replaced by whatever error File.OpenRead raises.
            if (!File.Exists(path))
            {
                AppLogger.Error("[RpcFeedbackDownload] file " + path + " was not found.");
                throw new RpcException(new Status(StatusCode.NotFound, "File '" + path + "' not found"));
            }

            AppLogger.Info($"[RpcFeedbackDownload]  Feedback file size= {feedbackManager.FeedbackFileSize}");

            var totalBytesSent = 0;

            // Each message carries at most this many bytes. A 153600-byte file goes out as three
            // chunks of 65536, 65536 and 22528 bytes.
            var buffer = new byte[64 * 1024]; // 64 KB buffer
            var fileStream = File.OpenRead(path);
            await using (fileStream)
            {
                int read;
                // Passing the call's cancellation token means a client that disconnects or cancels
                // stops the reading loop. The await using block closes the file on both normal
                // exit and exceptions.
                while ((read = await fileStream.ReadAsync(buffer, 0, buffer.Length, context.CancellationToken)) > 0)
                {
                    // ByteString.CopyFrom copies only the first read bytes. The copy is required
                    // because the same buffer is refilled by the next ReadAsync while earlier
                    // chunks may still be queued. Size repeats the byte count for the client.
                    var chunk = new RpcFeedbackDownloadChunk
                    {
                        Data = Google.Protobuf.ByteString.CopyFrom(buffer, 0, read),
                        Size = read
                    };

                    // Chunks are written one at a time and awaited, so the next read starts only
                    // after gRPC has accepted the previous chunk.
                    await responseStream.WriteAsync(chunk);
                    totalBytesSent += read;
                }
                AppLogger.Info("[RpcFeedbackDownload] Feedback download finished");
            }
        }
    }

    /// <summary>
    /// Returns the licenses the manager already holds, without reloading them from storage.
    /// </summary>
    public override Task<RpcLicenseListResponse> RpcGetLicenses(Empty request, ServerCallContext context)
    {
        AppLogger.Info("Listing licenses");

        if (Settings.Default.ProhibitLicenseList)
        {
            AppLogger.Info("[GRPC] License listing is prohibited");
            throw new RpcException(new Status(StatusCode.PermissionDenied, "License listing is prohibited"));
        }

        return Task.FromResult(ListLicenses());
    }

    /// <summary>
    /// Same output as RpcGetLicenses, but it first asks the license manager to load all licenses
    /// again. It is gated by the same ProhibitLicenseList flag, not by a separate reload flag.
    /// </summary>
    public override Task<RpcLicenseListResponse> RpcReloadLicenses(Empty request, ServerCallContext context)
    {
        AppLogger.Info("Reloading licenses");

        if (Settings.Default.ProhibitLicenseList)
        {
            AppLogger.Info("[GRPC] License listing is prohibited");
            throw new RpcException(new Status(StatusCode.PermissionDenied, "License listing is prohibited"));
        }

        // Runs before ListLicenses so the returned list reflects the freshly loaded set.
        _appService.LicenseManager.LoadAllLicenses();

        return Task.FromResult(ListLicenses());
    }

    /// <summary>
    /// Builds the license list reply from the manager. Identity fields (id, kind, owner) come from
    /// each store's Base, and terms (contract end, seats, metric, summary, expiry) come from its
    /// Effective view. Null strings become empty strings, because protobuf string fields do not
    /// accept null.
    /// </summary>
    private RpcLicenseListResponse ListLicenses()
    {
        var manager = _appService.LicenseManager;
        var response = new RpcLicenseListResponse()
        {
            ActiveLicenseId = manager.ActiveLicenseId ?? string.Empty
        };

        foreach (var store in manager.Licenses)
        {
            // Effective is read once per store and reused for all term fields below.
            var effective = store.Effective;
            // ContractUntil is formatted as year-month-day with the invariant culture, so the text
            // does not depend on the service's locale. No date becomes an empty string. Kind and
            // Metric are sent as enum member names.
            response.Licenses.Add(new RpcLicenseEntry
            {
                LicenseId = store.Base.LicenseId ?? string.Empty,
                LicenseType = store.Base.Kind.ToString(),
                Owner = store.Base.Owner ?? string.Empty,
                ContractUntil = effective.EffectiveContractUntil?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                Seats = effective.EffectiveSeats,
                Metric = effective.Metric.ToString(),
                Summary = effective.Summary,
                IsExpired = effective.IsExpired
            });
        }

        return response;
    }

    /// <summary>
    /// Turns the license manager's result into the protocol's status: 0 for LIC_OK, and
    /// SrvStatusUnsuccessful for any other code.
    /// </summary>
    private static int LicenseStatus(LicenseCode code) => code == LicenseCode.LIC_OK ? 0 : (int)SrvOperationStatus.SrvStatusUnsuccessful;

    /// <summary>
    /// Pairs with LicenseStatus. Success gets an empty message, and any other code is sent as its
    /// enum name, so a missing license comes back as "LIC_NOT_FOUND".
    /// </summary>
    private static string LicenseMessage(LicenseCode code) => code == LicenseCode.LIC_OK ? string.Empty : code.ToString();

    /// <summary>
    /// Passes the license data from the request to the license manager. The manager's result code
    /// is translated through LicenseStatus and LicenseMessage instead of being thrown.
    /// </summary>
    public override Task<RpcAddLicenseResponse> RpcAddLicense(RpcAddLicenseRequest request, ServerCallContext context)
    {
        AppLogger.Info("Adding license");

        if (Settings.Default.ProhibitLicenseImport)
        {
            AppLogger.Info("[GRPC] License import is prohibited");
            throw new RpcException(new Status(StatusCode.PermissionDenied, "License import is prohibited"));
        }

        var code = _appService.LicenseManager.AddLicense(request.License);
        var response = new RpcAddLicenseResponse
        {
            Status = LicenseStatus(code),
            Message = LicenseMessage(code)
        };

        return Task.FromResult(response);
    }

    /// <summary>
    /// Removes a license by id. The status and message come from the manager's returned code, so an
    /// unknown id surfaces as a non-zero Status with the code's name.
    /// </summary>
    public override Task<RpcRemoveLicenseResponse> RpcRemoveLicense(RpcRemoveLicenseRequest request, ServerCallContext context)
    {
        AppLogger.Info("Removing license " + request.LicenseId);

        if (Settings.Default.ProhibitLicenseDeletion)
        {
            AppLogger.Info("[GRPC] License deletion is prohibited");
            throw new RpcException(new Status(StatusCode.PermissionDenied, "License deletion is prohibited"));
        }

        var code = _appService.LicenseManager.RemoveLicenseById(request.LicenseId);
        var response = new RpcRemoveLicenseResponse
        {
            Status = LicenseStatus(code),
            Message = LicenseMessage(code)
        };

        return Task.FromResult(response);
    }

    /// <summary>
    /// Makes the given license id the active one, using the same LicenseStatus and LicenseMessage
    /// mapping as the other license calls.
    /// </summary>
    public override Task<RpcSetActiveLicenseResponse> RpcSetActiveLicense(RpcSetActiveLicenseRequest request, ServerCallContext context)
    {
        AppLogger.Info("Setting active license " + request.LicenseId);

        if (Settings.Default.ProhibitLicenseSetActive)
        {
            AppLogger.Info("[GRPC] License activation is prohibited");
            throw new RpcException(new Status(StatusCode.PermissionDenied, "License activation is prohibited"));
        }

        // SetActiveLicenseExternal answers only yes or no; no is an id that matches no loaded base.
        var code = _appService.LicenseManager.SetActiveLicenseExternal(request.LicenseId) ? LicenseCode.LIC_OK : LicenseCode.LIC_NOT_FOUND;
        var response = new RpcSetActiveLicenseResponse
        {
            Status = LicenseStatus(code),
            Message = LicenseMessage(code)
        };

        return Task.FromResult(response);
    }
}
