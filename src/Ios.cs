/*
 * Tracks the Apple devices attached over USB in one process-wide table, keyed by an id string, and
 * runs actions against a chosen device. RegisterEvent subscribes two native callbacks, one for
 * devices in normal mode and one for devices in recovery-style modes, and then seeds the table
 * with a scan. The callbacks and the background reads they start write to the table through
 * AddOrUpdate, RemoveDevice and RemoveRecoveryDevice, which raise the public events. The read,
 * enter-recovery and exit-recovery calls first look up a device in that table, then open their own
 * native handle and close it in a finally block. Sending a file or a recovery command opens a
 * native recovery handle without choosing a device.
 */
namespace IosDeviceKit;

using IosDeviceKit.Native;
using IosDeviceKit.Readers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// All state is static, so every caller in the process shares one device table, one pair of native
/// subscriptions and one set of event handlers.
/// </summary>
public static class Ios
{
    /// <summary>
    /// Native lockdown result codes that ReadNormalInfoWithTrustAsync and EnterRecoveryInternal map
    /// to status messages, statuses or typed exceptions; any other non-zero code is reported as a
    /// generic handshake failure.
    /// </summary>
    private const Int32 LockdownPasswordProtected = -17; // LOCKDOWN_E_PASSWORD_PROTECTED
    private const Int32 LockdownUserDeniedPairing = -18; // LOCKDOWN_E_USER_DENIED_PAIRING
    private const Int32 LockdownPairingDialogResponsePending = -19; // LOCKDOWN_E_PAIRING_DIALOG_PENDING
    /// <summary>
    /// ReadNormalInfoWithTrustAsync treats this code like a pending Trust dialog and keeps polling,
    /// with the device shown as WaitingForTrust.
    /// </summary>
    private const Int32 LockdownNoRunningSession = -29; // LOCKDOWN_E_NO_RUNNING_SESSION


    /// <summary>
    /// Guards the Devices table and the registration fields; event handlers are invoked only after
    /// this lock has been released.
    /// </summary>
    private static readonly Object SyncRoot = new();

    /// <summary>
    /// The case-insensitive comparer makes "normal:abc" and "NORMAL:ABC" the same key. Normal
    /// entries use the key "normal:" plus the UDID. The recovery fallback builds its keys from the
    /// lower-cased mode name and the ECID text.
    /// </summary>
    private static readonly Dictionary<String, IosDevice> Devices =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The delegates are held in static readonly fields so they stay reachable for as long as
    /// native code may call them through the function pointers handed over in RegisterEvent.
    /// </summary>
    private static readonly MobileNative.DeviceEventCallback MobileCallback = OnMobileEvent;
    private static readonly RecoveryNative.DeviceEventCallback RecoveryCallback = OnRecoveryEvent;

    /// <summary>
    /// Subscription handles returned by the native subscribe calls; IntPtr.Zero means no
    /// subscription is active, and UnregisterEvent resets them to that value.
    /// </summary>
    private static IntPtr _mobileContext = IntPtr.Zero;
    private static IntPtr _recoveryContext = IntPtr.Zero;

    /// <summary>
    /// Set only after both subscriptions have succeeded; while it is true, Initialize refuses to
    /// change the native directory.
    /// </summary>
    private static Boolean _registered;

    /// <summary>
    /// The events may fire on a native callback thread or on a thread-pool thread, depending on
    /// which path changed the table, so handlers that touch UI must marshal themselves. The sender
    /// is always null.
    /// </summary>
    public static event EventHandler<IosDeviceEventArgs>? DeviceConnected;
    public static event EventHandler<IosDeviceEventArgs>? DeviceUpdated;
    public static event EventHandler<IosDeviceEventArgs>? DeviceDisconnected;
    /// <summary>
    /// Carries only a message string. It is raised for failed subscriptions, exceptions caught in
    /// callbacks and background reads, and recovery remove events that cannot be matched.
    /// </summary>
    public static event EventHandler<String>? Error;

    /// <summary>
    /// Read under the lock so that a caller on another thread sees the value most recently written
    /// by RegisterEvent or UnregisterEvent.
    /// </summary>
    public static Boolean IsRegistered
    {
        get
        {
            lock (SyncRoot)
                return _registered;
        }
    }

    public static String NativeDirectory => NativeRuntime.DirectoryPath;

    /// <summary>
    /// Must be called before RegisterEvent if the native libraries live somewhere other than the
    /// default; the directory is handed to NativeRuntime.Configure under the lock.
    /// </summary>
    public static void Initialize(String nativeDirectory)
    {
        lock (SyncRoot)
        {
            // The directory cannot change while callbacks are subscribed, because their delegates
            // belong to libraries that are already loaded.
            if (_registered)
                throw new IosException(
                    "Không thể thay đổi iOS native directory khi event monitor đang chạy.");

            NativeRuntime.Configure(nativeDirectory);
        }
    }

    /// <summary>
    /// Returns false, raising Error, when the native runtime cannot be configured or when either
    /// subscription fails. Calling it again while registered returns true and does nothing more.
    /// </summary>
    public static Boolean RegisterEvent()
    {
        lock (SyncRoot)
        {
            if (_registered)
                return true;

            // A configuration failure is reported through the Error event and the false return,
            // not thrown to the caller.
            try
            {
                NativeRuntime.EnsureConfigured();
            }
            catch (Exception ex)
            {
                RaiseError(ex.Message);
                return false;
            }

            // The mobile subscription is made first; a non-zero result or a zero handle both count
            // as failure.
            Int32 result = MobileNative.idevice_events_subscribe(
                out _mobileContext,
                MobileCallback,
                IntPtr.Zero);

            // The handle is cleared on failure so UnregisterEvent never tries to release a context
            // that was not created.
            if (result != 0 || _mobileContext == IntPtr.Zero)
            {
                RaiseError("idevice_events_subscribe failed: " + result);
                _mobileContext = IntPtr.Zero;
                return false;
            }

            // The recovery subscription is attempted only after the mobile one has succeeded.
            result = RecoveryNative.irecv_device_event_subscribe(
                out _recoveryContext,
                RecoveryCallback,
                IntPtr.Zero);

            // If only the mobile side succeeded, it is unsubscribed again, so a failed call leaves
            // neither callback active and _registered stays false.
            if (result != 0 || _recoveryContext == IntPtr.Zero)
            {
                try
                {
                    MobileNative.idevice_events_unsubscribe(_mobileContext);
                }
                catch
                {
                }

                _mobileContext = IntPtr.Zero;

                RaiseError("irecv_device_event_subscribe failed: " + result);

                return false;
            }

            // The flag is set inside the lock, but the scan below runs after the lock is released,
            // and AddOrUpdate takes SyncRoot again for each device it adds.
            _registered = true;
        }

        // Scan sau khi mọi callback đã sẵn sàng.
        // Tránh mất event/scan ngay từ lúc subscribe.
        ScanNormalDevices();

        return true;
    }

    /// <summary>
    /// Each context is released only if it is non-zero, and then zeroed in a finally block, so a
    /// second call is harmless. Exceptions from the native unsubscribe calls are swallowed.
    /// </summary>
    public static void UnregisterEvent()
    {
        lock (SyncRoot)
        {
            if (_mobileContext != IntPtr.Zero)
            {
                try
                {
                    MobileNative.idevice_events_unsubscribe(_mobileContext);
                }
                catch
                {
                }
                finally
                {
                    _mobileContext = IntPtr.Zero;
                }
            }

            if (_recoveryContext != IntPtr.Zero)
            {
                try
                {
                    RecoveryNative.irecv_device_event_unsubscribe(_recoveryContext);
                }
                catch
                {
                }
                finally
                {
                    _recoveryContext = IntPtr.Zero;
                }
            }

            // The table is emptied without raising DeviceDisconnected for the dropped entries, so
            // any UI list has to be cleared by the caller.
            Devices.Clear();
            _registered = false;
        }
    }

    /// <summary>
    /// Returns a snapshot copied under the lock. The list can be enumerated freely, but its
    /// elements are the same IosDevice instances the callbacks keep mutating.
    /// </summary>
    public static List<IosDevice> DeviceList()
    {
        lock (SyncRoot)
            return new List<IosDevice>(Devices.Values);
    }
    /// <summary>
    /// Checks the path, opens a recovery client with ECID argument 0, sends the file with no
    /// options and closes the client. Any non-zero native result becomes an IosException that
    /// includes the numeric code and RecoveryNative.ErrorName.
    /// </summary>
    public static void SendFile(String filePath)
    {
        if (String.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path cannot be empty.", nameof(filePath));

        if (!File.Exists(filePath))
            throw new FileNotFoundException("Recovery file not found.", filePath);

        // Stays IntPtr.Zero unless an open call fills it, and the finally block closes it only in
        // that case.
        IntPtr client = IntPtr.Zero;

        try
        {
            Int32 openResult;

            // Asks for 10 open attempts. The catch falls back to the single-attempt export when
            // the loaded native library does not provide the attempts variant.
            try
            {
                openResult = RecoveryNative
                    .irecv_open_with_ecid_and_attempts(
                        out client,
                        0,
                        10);
            }
            catch (EntryPointNotFoundException)
            {
                openResult = RecoveryNative
                    .irecv_open_with_ecid(
                        out client,
                        0);
            }

            // A zero result with a zero handle is treated as a failure too, so the send below
            // always has a usable client.
            if (openResult != 0 ||
                client == IntPtr.Zero)
            {
                throw new IosException(
                    "irecv_open failed: " +
                    openResult +
                    " (" +
                    RecoveryNative.ErrorName(openResult) +
                    ")");
            }

            // The file is passed by path, and the native call reads it itself.
            Int32 sendResult =
                RecoveryNative.irecv_send_file(
                    client,
                    filePath,
                    RecoveryNative.IRECV_SEND_OPT_NONE);

            if (sendResult != 0)
            {
                throw new IosException(
                    "irecv_send_file failed: " +
                    sendResult +
                    " (" +
                    RecoveryNative.ErrorName(sendResult) +
                    ")");
            }
        }
        finally
        {
            // Close errors are swallowed so that they cannot replace an exception already thrown
            // from the try block.
            if (client != IntPtr.Zero)
            {
                try
                {
                    RecoveryNative.irecv_close(client);
                }
                catch
                {
                }
            }
        }
    }
    /// <summary>
    /// Opens a recovery client the same way SendFile does, then sends the command text. The four
    /// names in IsBreqCommand go through the breq variant with argument 1, and every other command
    /// goes through the plain send.
    /// </summary>
    public static void SendRecoveryCommand(
        String command)
    {
        if (String.IsNullOrWhiteSpace(command))
            throw new ArgumentException(
                "Command cannot be empty.", nameof(command));

        IntPtr client = IntPtr.Zero;

        try
        {
            // Nếu binary cũ không có entry này thì fallback về irecv_open_with_ecid.
            Int32 openResult;

            try
            {
                openResult = RecoveryNative
                    .irecv_open_with_ecid_and_attempts(
                        out client,
                        0,
                        10);
            }
            catch (EntryPointNotFoundException)
            {
                openResult = RecoveryNative
                    .irecv_open_with_ecid(
                        out client,
                        0);
            }

            if (openResult != 0 ||
                client == IntPtr.Zero)
            {
                throw new IosException(
                    "irecv_open failed: " +
                    openResult +
                    " (" +
                    RecoveryNative.ErrorName(openResult) +
                    ")");
            }

            // For example, "Reboot" matches "reboot" in IsBreqCommand regardless of case and takes
            // the breq path, while "setenv auto-boot true" takes the plain path.
            Int32 commandResult;

            if (IsBreqCommand(command))
            {
                commandResult =
                    RecoveryNative.irecv_send_command_breq(
                        client,
                        command,
                        1);
            }
            else
            {
                commandResult =
                    RecoveryNative.irecv_send_command(
                        client,
                        command);
            }

            if (commandResult != 0)
            {
                throw new IosException(
                    "irecv command failed: " +
                    commandResult +
                    " (" +
                    RecoveryNative.ErrorName(commandResult) +
                    ")");
            }
        }
        finally
        {
            if (client != IntPtr.Zero)
            {
                try
                {
                    RecoveryNative.irecv_close(client);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Compares the whole string case-insensitively, so a command with arguments or surrounding
    /// spaces, such as "go " or "reboot now", is not matched.
    /// </summary>
    private static Boolean IsBreqCommand(
        String command)
    {
        return String.Equals(
                   command,
                   "go",
                   StringComparison.OrdinalIgnoreCase)
               ||
               String.Equals(
                   command,
                   "bootx",
                   StringComparison.OrdinalIgnoreCase)
               ||
               String.Equals(
                   command,
                   "reboot",
                   StringComparison.OrdinalIgnoreCase)
               ||
               String.Equals(
                   command,
                   "memboot",
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves id through FindDevice, which accepts a table key, a UDID, an ECID string or a
    /// serial number. Normal devices are read through the trust-polling loop. Other modes are read
    /// by ECID on a worker thread. The result is marked detailed and written back to the table.
    /// </summary>
    public static async Task<IosDevice> DeviceInfoAsync(
        String id,
        Action<String>? statusCallback,
        CancellationToken cancellationToken)
    {
        // The lookup runs synchronously, so an unknown id throws here, before any await.
        IosDevice? device = FindDevice(id);

        if (device == null)
            throw new IosException("Không tìm thấy thiết bị: " + id);

        IosDevice result;

        // Normal entries are created only with a non-empty UDID by the scan and the mobile
        // callback, which is what the null-forgiving Udid relies on.
        if (device.Mode == IosMode.Normal)
        {
            result = await ReadNormalInfoWithTrustAsync(
                    device.Udid!,
                    statusCallback,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            SendStatus(
                statusCallback,
                "Reading " + device.Mode + " information...");

            // For example, "0x0000000000001A2B" parses to 6699 and is accepted. "N/A", an empty
            // value or a value that parses to 0 is rejected.
            if (!TryParseEcid(device.Ecid, out var selectedEcid) ||
                selectedEcid == 0)
            {
                throw new IosException(
                    "Thiết bị " +
                    device.Mode +
                    " được chọn không có ECID hợp lệ: " +
                    (device.Ecid ?? "N/A"));
            }

            // Chỉ mở đúng ECID đã chọn ở lớp C#.
            result = await Task.Run(
                    () => RecoveryReader.Read(
                        selectedEcid,
                        detailed: true),
                    cancellationToken)
                .ConfigureAwait(false);

            // Fills in the iOS field when RecoveryReader left it empty, using whatever
            // IBootIosMapper derives from the other fields, before the result is stored.
            IBootIosMapper.FillIosIfMissing(result);
            result.Status = IosDeviceStatus.Connected;
        }

        // Set after both branches, so an entry read here is marked detailed whichever path
        // produced it. The background readers in the callbacks store entries with this flag false.
        result.HasDetailedInfo = true;

        // Replaces the table entry under result.Id and raises DeviceUpdated, or DeviceConnected if
        // that key was not present.
        AddOrUpdate(result);

        return result;
    }

    public static Task<IosDevice> DeviceInfoAsync(String id, Action<String>? statusCallback)
    {
        return DeviceInfoAsync(id, statusCallback, CancellationToken.None);
    }

    public static Task<IosDevice> DeviceInfoAsync(String id)
    {
        return DeviceInfoAsync(id, null, CancellationToken.None);
    }

    /// <summary>
    /// Validation runs synchronously, so an unknown device, a mode other than Normal or a missing
    /// UDID throws to the caller directly instead of producing a faulted Task.
    /// </summary>
    public static Task EnterRecoveryAsync(
        IosDevice device,
        Action<String>? statusCallback,
        CancellationToken cancellationToken)
    {
        // Works from the live table entry returned by ValidateSelectedDevice, not from the
        // caller's possibly stale copy.
        IosDevice selected = ValidateSelectedDevice(device);

        if (selected.Mode != IosMode.Normal)
        {
            throw new IosException(
                "Enter Recovery chỉ hỗ trợ Normal Mode. Mode hiện tại: " +
                selected.Mode);
        }

        if (String.IsNullOrWhiteSpace(selected.Udid))
        {
            throw new IosException(
                "Thiết bị Normal được chọn không có UDID.");
        }

        String selectedUdid = selected.Udid!;

        // The token passed to Task.Run only stops the work from starting. After that,
        // EnterRecoveryInternal checks it itself at fixed points.
        return Task.Run(
            () => EnterRecoveryInternal(
                selectedUdid,
                statusCallback,
                cancellationToken),
            cancellationToken);
    }

    public static Task EnterRecoveryAsync(
        IosDevice device,
        Action<String>? statusCallback)
    {
        return EnterRecoveryAsync(
            device,
            statusCallback,
            CancellationToken.None);
    }

    public static Task EnterRecoveryAsync(IosDevice device)
    {
        return EnterRecoveryAsync(device, null, CancellationToken.None);
    }

    /// <summary>
    /// Resolves the string through FindDevice, then applies the same validation as the IosDevice
    /// overload.
    /// </summary>
    public static Task EnterRecoveryAsync(
        String deviceId,
        Action<String>? statusCallback,
        CancellationToken cancellationToken)
    {
        IosDevice? device = FindDevice(deviceId);

        if (device == null)
            throw new IosException(
                "Không tìm thấy thiết bị: " + deviceId);

        return EnterRecoveryAsync(device, statusCallback, cancellationToken);
    }

    public static Task EnterRecoveryAsync(
        String deviceId,
        Action<String>? statusCallback)
    {
        return EnterRecoveryAsync(
            deviceId,
            statusCallback,
            CancellationToken.None);
    }

    /// <summary>
    /// Opens the device by UDID through usbmux, performs a lockdown handshake under the label
    /// "IosDeviceKit", and asks lockdown to enter recovery. Both handles are freed in the finally
    /// block, client first, because the client was created from the device.
    /// </summary>
    private static void EnterRecoveryInternal(
        String udid,
        Action<String>? statusCallback,
        CancellationToken cancellationToken)
    {
        IntPtr device = IntPtr.Zero;
        IntPtr client = IntPtr.Zero;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            SendStatus(
                statusCallback,
                "Connecting to selected Normal device: " +
                udid);

            // The UDID selects the device, so a different device that happens to be attached is
            // not touched.
            Int32 result = MobileNative.idevice_new_with_options(
                out device,
                udid,
                MobileNative.DeviceOptions.LookupUsbmux);

            if (result != 0 || device == IntPtr.Zero)
            {
                throw new IosException(
                    "Không thể mở thiết bị Normal " +
                    udid +
                    ". Error: " +
                    result);
            }

            SendStatus(
                statusCallback,
                "Connecting to lockdownd...");

            // A failed handshake is mapped by code. A pending Trust dialog or a locked screen
            // throws IosException, a denied pairing throws IosTrustDeniedException, and any other
            // code throws a generic message.
            result = MobileNative.lockdownd_client_new_with_handshake(
                device,
                out client,
                "IosDeviceKit");

            if (result != 0 || client == IntPtr.Zero)
            {
                if (result == LockdownPairingDialogResponsePending)
                {
                    throw new IosException(
                        "Thiết bị đang chờ Trust This Computer.");
                }

                if (result == LockdownUserDeniedPairing)
                {
                    throw new IosTrustDeniedException(
                        "Người dùng đã từ chối Trust.");
                }

                if (result == LockdownPasswordProtected)
                {
                    throw new IosException(
                        "Thiết bị đang khóa. Hãy mở khóa màn hình.");
                }

                throw new IosException(
                    "lockdownd handshake failed: " + result);
            }

            // This is the last cancellation check. Once lockdownd_enter_recovery has been called,
            // the device may already be restarting and the request cannot be withdrawn.
            cancellationToken.ThrowIfCancellationRequested();

            SendStatus(
                statusCallback,
                "Entering Recovery Mode...");

            result = MobileNative.lockdownd_enter_recovery(
                client);

            if (result != 0)
            {
                throw new IosException(
                    "lockdownd_enter_recovery failed: " +
                    result);
            }

            SendStatus(
                statusCallback,
                "Recovery command sent to " +
                udid);
        }
        finally
        {
            // Frees the handles in reverse order of creation and swallows native errors, so
            // cleanup failures never hide the original exception.
            if (client != IntPtr.Zero)
            {
                try
                {
                    MobileNative.lockdownd_client_free(client);
                }
                catch
                {
                }
            }

            if (device != IntPtr.Zero)
            {
                try
                {
                    MobileNative.idevice_free(device);
                }
                catch
                {
                }
            }
        }
    }


    /// <summary>
    /// Accepts only a device currently in Recovery mode that has a parseable, non-zero ECID. The
    /// checks run synchronously, and the reboot sequence runs on the thread pool.
    /// </summary>
    public static Task ExitRecoveryAsync(
        IosDevice device,
        Action<String>? statusCallback,
        CancellationToken cancellationToken)
    {
        IosDevice selected = ValidateSelectedDevice(device);

        if (selected.Mode != IosMode.Recovery)
        {
            throw new IosException(
                "Exit Recovery chỉ hỗ trợ Recovery Mode. Mode hiện tại: " +
                selected.Mode);
        }

        // The ECID chosen here is the one passed to the native open and checked again after
        // opening, so the command reaches the selected device.
        if (!TryParseEcid(selected.Ecid, out ulong selectedEcid) ||
            selectedEcid == 0)
        {
            throw new IosException(
                "Thiết bị Recovery được chọn không có ECID hợp lệ: " +
                (selected.Ecid ?? "N/A"));
        }

        return Task.Run(
            () => ExitRecoveryInternal(
                selectedEcid,
                statusCallback,
                cancellationToken),
            cancellationToken);
    }

    public static Task ExitRecoveryAsync(
        IosDevice device,
        Action<String>? statusCallback)
    {
        return ExitRecoveryAsync(device, statusCallback, CancellationToken.None);
    }

    public static Task ExitRecoveryAsync(IosDevice device)
    {
        return ExitRecoveryAsync(device, null, CancellationToken.None);
    }

    public static Task ExitRecoveryAsync(
        String deviceId,
        Action<String>? statusCallback,
        CancellationToken cancellationToken)
    {
        IosDevice? device = FindDevice(deviceId);

        if (device == null)
            throw new IosException("Không tìm thấy thiết bị: " + deviceId);

        return ExitRecoveryAsync(device, statusCallback, cancellationToken);
    }

    public static Task ExitRecoveryAsync(
        String deviceId,
        Action<String>? statusCallback)
    {
        return ExitRecoveryAsync(deviceId, statusCallback, CancellationToken.None);
    }

    /// <summary>
    /// Opens the recovery device by ECID, confirms that the opened handle reports the same ECID,
    /// sets and saves auto-boot=true, then reboots it. The order matters: the variable has to be
    /// saved before the reboot for the device to come back up in normal mode.
    /// </summary>
    private static void ExitRecoveryInternal(
        ulong ecid,
        Action<String>? statusCallback,
        CancellationToken cancellationToken)
    {
        IntPtr client = IntPtr.Zero;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Formats the ECID as 16 zero-padded lower-case hex digits, so 6699 becomes
            // "0x0000000000001a2b". RemoveRecoveryDevice compares against this same form.
            String ecidText = "0x" + ecid.ToString("x16");

            SendStatus(
                statusCallback,
                "Connecting to selected Recovery device: " + ecidText);

            Int32 result;

            // Same attempts-then-fallback open as SendFile, except that the selected ECID is
            // passed instead of 0.
            try
            {
                result = RecoveryNative.irecv_open_with_ecid_and_attempts(
                    out client,
                    ecid,
                    10);
            }
            catch (EntryPointNotFoundException)
            {
                result = RecoveryNative.irecv_open_with_ecid(
                    out client,
                    ecid);
            }

            if (result != 0 || client == IntPtr.Zero)
            {
                throw new IosException(
                    "Không thể mở Recovery device " +
                    ecidText +
                    ". Error: " +
                    result +
                    " (" +
                    RecoveryNative.ErrorName(result) +
                    ")");
            }

            // A zero info pointer means the opened device cannot be verified, and the method stops
            // rather than sending commands to an unknown target.
            IntPtr deviceInfoPtr = RecoveryNative.irecv_get_device_info(client);

            if (deviceInfoPtr == IntPtr.Zero)
                throw new IosException(
                    "Không thể xác minh ECID của Recovery device.");

            // The native info struct is copied into a managed struct so that its Ecid field can be
            // compared.
            RecoveryNative.DeviceInfo deviceInfo =
                Marshal.PtrToStructure<RecoveryNative.DeviceInfo>(deviceInfoPtr);

            // Guards against the native open returning a different device than the one requested;
            // the message shows both ECIDs in the same 16-digit form.
            if (deviceInfo.Ecid != ecid)
            {
                throw new IosException(
                    "Đã mở nhầm Recovery device. Selected=" +
                    ecidText +
                    ", Opened=0x" +
                    deviceInfo.Ecid.ToString("x16"));
            }

            cancellationToken.ThrowIfCancellationRequested();

            SendStatus(
                statusCallback,
                "Setting auto-boot=true...");

            // A failure here or in irecv_saveenv throws before the reboot, so the device is not
            // restarted without auto-boot saved.
            result = RecoveryNative.irecv_setenv(
                client,
                "auto-boot",
                "true");

            if (result != 0)
            {
                throw new IosException(
                    "irecv_setenv failed: " + result);
            }

            result = RecoveryNative.irecv_saveenv(
                client);

            if (result != 0)
            {
                throw new IosException(
                    "irecv_saveenv failed: " + result);
            }

            cancellationToken.ThrowIfCancellationRequested();

            SendStatus(
                statusCallback,
                "Rebooting selected device to Normal Mode...");

            // No cancellation check follows this call; once it succeeds, the device is rebooting.
            result = RecoveryNative.irecv_reboot(client);

            if (result != 0)
            {
                throw new IosException(
                    "irecv_reboot failed: " + result);
            }

            SendStatus(
                statusCallback,
                "Reboot command sent to " + ecidText);
        }
        finally
        {
            // The recovery client is closed on every path, including the ECID mismatch and
            // cancellation exceptions.
            if (client != IntPtr.Zero)
            {
                try
                {
                    RecoveryNative.irecv_close(client);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Polls NormalReader.TryRead every 500 ms for up to 90 seconds. It returns the first
    /// successful read. It keeps waiting while the device is locked, awaiting Trust or not yet
    /// paired, and throws at once on a denied Trust or any other error.
    /// </summary>
    private static async Task<IosDevice> ReadNormalInfoWithTrustAsync(
        String udid,
        Action<String>? statusCallback,
        CancellationToken cancellationToken)
    {
        // The deadline is checked only after a failed attempt, so one attempt always runs. An
        // attempt that starts just before the 90-second mark can finish after it.
        DateTime deadline = DateTime.UtcNow.AddSeconds(90);

        Boolean trustMessageShown = false;
        Boolean lockedMessageShown = false;
        Boolean pairingMessageShown = false;

        // Each message flag makes its status text go to the callback only once per call, although
        // the device status is rewritten on every loop.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            NormalReadResult result =
                await Task.Run(
                    () => NormalReader.TryRead(udid),
                    cancellationToken)
                .ConfigureAwait(false);

            // A successful read returns its device without touching the table; DeviceInfoAsync
            // stores it afterwards.
            if (result.Success)
                return result.Device!;

            Int32 error = result.NativeError;

            if (error == LockdownPasswordProtected)
            {
                if (!lockedMessageShown)
                {
                    lockedMessageShown = true;

                    SendStatus(
                        statusCallback,
                        "The device is locked. Unlock it to continue...");
                }

                // Runs on every locked poll, so DeviceUpdated fires roughly every half second
                // until the state changes.
                SetNormalStatus(udid, IosDeviceStatus.Locked);
            }
            else if (error == LockdownUserDeniedPairing)
            {
                SendStatus(
                    statusCallback,
                    "Trust This Computer was declined. Reading stopped.");

                // A denied Trust is final for this call, and no further polling happens.
                throw new IosTrustDeniedException(
                    "Người dùng đã từ chối Trust This Computer.");
            }
            else if (error == LockdownPairingDialogResponsePending)
            {
                if (!trustMessageShown)
                {
                    trustMessageShown = true;

                    SendStatus(
                        statusCallback,
                        "Unlock the device and tap Trust This Computer. Waiting...");
                }

                SetNormalStatus(
                    udid,
                    IosDeviceStatus.WaitingForTrust);
            }
            else if (error == LockdownNoRunningSession)
            {
                if (!pairingMessageShown)
                {
                    pairingMessageShown = true;

                    SendStatus(
                        statusCallback,
                        "The device is not paired yet. Waiting for Trust...");
                }

                SetNormalStatus(
                    udid,
                    IosDeviceStatus.WaitingForTrust);
            }
            else
            {
                // Any error outside the four handled codes ends the loop immediately with the raw
                // native code.
                throw new IosException(
                    "lockdownd handshake failed: " +
                    result.NativeError);
            }

            // A timeout throws IosInfoTimeoutException, so callers can tell it apart from a
            // handshake failure.
            if (DateTime.UtcNow >= deadline)
            {
                throw new IosInfoTimeoutException(
                    "Hết thời gian chờ Trust hoặc mở khóa thiết bị.");
            }

            // The delay observes the token, so cancelling during the wait ends the loop with an
            // OperationCanceledException.
            await Task.Delay(500, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Does nothing when no entry matches. Otherwise it changes the status on the shared table
    /// instance and re-stores it, which raises DeviceUpdated.
    /// </summary>
    private static void SetNormalStatus(
        String udid,
        IosDeviceStatus status)
    {
        IosDevice? device = FindDevice("normal:" + udid);

        if (device == null)
            return;

        device.Status = status;

        AddOrUpdate(device);
    }

    /// <summary>
    /// Schedules a background basic read and returns at once. The entry is updated only if the read
    /// succeeds and the "normal:" entry still exists in Normal mode, and all exceptions are
    /// swallowed.
    /// </summary>
    private static void RefreshNormalBasicInfoAsync(String udid, Int32 delayMs)
    {
        if (String.IsNullOrWhiteSpace(udid)) return;

        Task.Run(() =>
        {
            try
            {
                // The delay lets the device settle after the add or pair event before it is
                // queried. The callers pass 100 ms for add and scan, and 250 ms for pair.
                if (delayMs > 0) Thread.Sleep(delayMs);

                NormalReadResult result = NormalReader.TryReadBasic(udid);

                if (!result.Success || result.Device == null)
                    return;

                IosDevice? existing = FindDevice("normal:" + udid);

                // If the device was removed, or its entry changed mode while the read was running,
                // the result is discarded.
                if (existing == null || existing.Mode != IosMode.Normal)
                    return;

                IosDevice fetched = result.Device;

                // Blank values and the literal "N/A" are skipped, so a partial read never
                // overwrites a value already known.
                if (!String.IsNullOrWhiteSpace(fetched.ProductType) &&
                    !String.Equals(fetched.ProductType, "N/A", StringComparison.OrdinalIgnoreCase))
                {
                    existing.ProductType = fetched.ProductType;
                }

                if (!String.IsNullOrWhiteSpace(fetched.SerialNumber) &&
                    !String.Equals(fetched.SerialNumber, "N/A", StringComparison.OrdinalIgnoreCase))
                {
                    existing.SerialNumber = fetched.SerialNumber;
                }

                // A marketing name also replaces the display name, which otherwise stays at the
                // placeholder "Apple device".
                if (!String.IsNullOrWhiteSpace(fetched.MarketingName))
                {
                    existing.MarketingName = fetched.MarketingName;
                    existing.DeviceName = fetched.MarketingName;
                }

                // A successful basic read marks the device Trusted, even if it was previously
                // shown as Connected.
                existing.Status = IosDeviceStatus.Trusted;

                AddOrUpdate(existing);
            }
            catch
            {
                // Basic refresh only; normal read has its own timeout logic.
            }
        });
    }

    /// <summary>
    /// Called by native code on its own thread for normal-mode add, pair and remove events. Every
    /// exception is caught and reported through Error, so none escapes into the native caller.
    /// </summary>
    private static void OnMobileEvent(IntPtr eventPointer, IntPtr userData)
    {
        // A null event pointer is ignored.
        if (eventPointer == IntPtr.Zero)
            return;

        try
        {
            MobileNative.DeviceEvent deviceEvent =
                Marshal.PtrToStructure<MobileNative.DeviceEvent>(eventPointer);

            String? udid = PtrToString(deviceEvent.Udid);

            if (String.IsNullOrWhiteSpace(udid))
                return;

            // This is the same key format used by the scan, SetNormalStatus and the basic refresh,
            // which lets all of them find one entry per UDID.
            String id = "normal:" + udid;

            switch (deviceEvent.EventType)
            {
                case MobileNative.DeviceEventType.Add:
                {
                    // The add event always stores a fresh placeholder. If the scan already stored
                    // the device, this replaces that instance and raises DeviceUpdated instead of
                    // DeviceConnected.
                    AddOrUpdate(
                        new IosDevice
                        {
                            Id = id,
                            Mode = IosMode.Normal,
                            Status = IosDeviceStatus.Connected,
                            Udid = udid,
                            DeviceName = "Apple device",
                            HasDetailedInfo = false
                        });

                    RefreshNormalBasicInfoAsync(udid, 100);

                    break;
                }

                // A pair event keeps the existing instance, with any details already read, and
                // only changes its status. If the device has not been seen yet, it creates a
                // placeholder.
                case MobileNative.DeviceEventType.Paired:
                {
                    IosDevice? existing = FindDevice(id);

                    if (existing == null)
                    {
                        existing = new IosDevice
                        {
                            Id = id,
                            Mode = IosMode.Normal,
                            Udid = udid,
                            DeviceName = "Apple device"
                        };
                    }

                    existing.Status = IosDeviceStatus.Trusted;

                    AddOrUpdate(existing);

                    RefreshNormalBasicInfoAsync(udid, 250);

                    break;
                }

                // Event types other than add, pair and remove fall through the switch without
                // effect.
                case MobileNative.DeviceEventType.Remove:
                {
                    // The placeholder is reported only when the id is not in the table, so
                    // DeviceDisconnected still fires for a device that was never recorded.
                    RemoveDevice(
                        id,
                        new IosDevice
                        {
                            Id = id,
                            Mode = IosMode.Normal,
                            Status = IosDeviceStatus.Disconnected,
                            Udid = udid,
                            DeviceName = "Apple device"
                        });

                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // The prefix tells the two callbacks apart in Error messages.
            RaiseError("Normal event: " + ex.Message);
        }
    }

    /// <summary>
    /// Handles recovery-side events on the native callback thread. Remove events are applied
    /// immediately. Other events start a background read, so the callback returns without doing
    /// slow device I/O.
    /// </summary>
    private static void OnRecoveryEvent(IntPtr eventPointer, IntPtr userData)
    {
        if (eventPointer == IntPtr.Zero)
            return;

        try
        {
            RecoveryNative.DeviceEvent deviceEvent =
                Marshal.PtrToStructure<RecoveryNative.DeviceEvent>(eventPointer);

            // The native mode is mapped to IosMode here, before any branch, because it is used
            // both for matching removals and for building fallback ids.
            IosMode mode =
                RecoveryNative.ModeToIosMode(
                    deviceEvent.Mode);

            // Yields 0 when the event carries no readable device info; downstream code treats 0 as
            // "ECID unknown".
            ulong eventEcid = ReadRecoveryEventEcid(
                deviceEvent.DeviceInfo);

            if (deviceEvent.EventType ==
                RecoveryNative.DeviceEventType.Remove)
            {
                RemoveRecoveryDevice(
                    mode,
                    eventEcid);

                return;
            }

            // Không parse deeply trực tiếp trong callback native.
            // Callback chỉ nên lấy dữ liệu nhanh và tách phần đọc dài ra background.
            Task.Run(() =>
            {
                try
                {
                    // Delay nhỏ giúp tránh đọc ngay khi vừa bắt đầu boot/mount.
                    Thread.Sleep(350);

                    // Reads by the event's ECID, which may be 0, without detail. Any exception
                    // drops to the fallback entry below.
                    IosDevice full = RecoveryReader.Read(
                        eventEcid,
                        detailed: false);

                    full.HasDetailedInfo = false;
                    full.Status = IosDeviceStatus.Connected;

                    AddOrUpdate(full);
                }
                catch (Exception ex)
                {
                    // Fallback: vẫn hiển thị nhanh mode/ecid dù chưa parse xong sâu.
                    String ecidText = eventEcid == 0
                        ? "unknown"
                        : "0x" + eventEcid.ToString("x16");

                    // For example, mode Recovery with ECID 6699 gives
                    // "recovery:0x0000000000001a2b", and an ECID of 0 gives "recovery:unknown".
                    String id =
                        mode.ToString().ToLowerInvariant() +
                        ":" +
                        ecidText;
                    // The fallback entry stores a null Ecid when the ECID is unknown, so
                    // RemoveRecoveryDevice can later match it only through the
                    // single-device-per-mode rule.
                    AddOrUpdate(
                        new IosDevice
                        {
                            Id = id,
                            Mode = mode,
                            Status = IosDeviceStatus.Connected,
                            Ecid = eventEcid == 0
                                ? null
                                : ecidText,
                            DeviceName = "Apple device",
                            HasDetailedInfo = false
                        });

                    // The fallback entry is stored before the error is raised, so the device
                    // appears in the list even when the read failed.
                    RaiseError(
                        "Recovery basic info: " +
                        ex.Message);
                }
            });
        }
        catch (Exception ex)
        {
            RaiseError("Recovery event: " + ex.Message);
        }
    }
/// <summary>
/// Returns the ECID from the native device-info struct. A null pointer or a marshalling failure
/// gives 0 rather than an exception.
/// </summary>
private static ulong ReadRecoveryEventEcid(
    IntPtr deviceInfoPointer)
{
    if (deviceInfoPointer == IntPtr.Zero)
        return 0;

    try
    {
        RecoveryNative.DeviceInfo deviceInfo =
            Marshal.PtrToStructure<RecoveryNative.DeviceInfo>(deviceInfoPointer);

        return deviceInfo.Ecid;
    }
    catch
    {
        return 0;
    }
}
    /// <summary>
    /// Lists the devices already attached when registration happens. It adds a placeholder for each
    /// one and schedules a basic refresh, and it frees the native list on every path.
    /// </summary>
    private static void ScanNormalDevices()
    {
        IntPtr listPointer = IntPtr.Zero;

        try
        {
            Int32 result = MobileNative.idevice_get_device_list(
                out listPointer,
                out Int32 count);

            // A failed call, an empty list or a zero count ends the scan without raising Error.
            if (result != 0 ||
                listPointer == IntPtr.Zero ||
                count <= 0)
            {
                return;
            }

            // The list is an array of native string pointers. Slot i is read at byte offset i *
            // IntPtr.Size, for example offset 16 for i = 2 in a 64-bit process.
            for (Int32 i = 0; i < count; i++)
            {
                IntPtr itemPointer = Marshal.ReadIntPtr(
                    listPointer,
                    i * IntPtr.Size);

                String? udid = PtrToString(itemPointer);

                if (String.IsNullOrWhiteSpace(udid))
                    continue;

                // Uses the same placeholder shape as the add event, so a later add event for the
                // same UDID only replaces it.
                AddOrUpdate(
                    new IosDevice
                    {
                        Id = "normal:" + udid,
                        Mode = IosMode.Normal,
                        Status = IosDeviceStatus.Connected,
                        Udid = udid,
                        DeviceName = "Apple device",
                        HasDetailedInfo = false
                    });

                RefreshNormalBasicInfoAsync(udid, 100);
            }
        }
        finally
        {
            if (listPointer != IntPtr.Zero)
            {
                try
                {
                    MobileNative.idevice_device_list_free(
                        listPointer);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Turns a caller's IosDevice into the current table instance. It throws if that device is no
    /// longer present, or if its mode changed since the caller obtained it.
    /// </summary>
    private static IosDevice ValidateSelectedDevice(IosDevice selected)
    {
        if (selected == null)
            throw new ArgumentNullException(
                "device",
                "Chưa chọn thiết bị.");

        if (String.IsNullOrWhiteSpace(selected.Id))
        {
            throw new IosException(
                "Thiết bị được chọn không có ID hợp lệ.");
        }

        // The lookup uses the selected device's Id, but FindDevice can also match it against a
        // UDID, ECID or serial if no key matches.
        IosDevice? current = FindDevice(selected.Id);

        if (current == null)
        {
            throw new IosException(
                "Thiết bị được chọn không còn kết nối.");
        }

        if (current.Mode != selected.Mode)
        {
            throw new IosException(
                "Mode của thiết bị đã thay đổi từ " +
                selected.Mode +
                " thành " +
                current.Mode +
                ". Hãy chọn lại thiết bị.");
        }

        // Returns the live instance, so later steps act on current data rather than on the
        // caller's copy.
        return current;
    }

    /// <summary>
    /// Tries an exact key first, then scans for the first entry whose UDID, ECID or serial equals
    /// id, ignoring case; a blank id returns null. For example, "normal:ABC" hits the key, while
    /// "ABC" matches that entry's Udid.
    /// </summary>
    private static IosDevice? FindDevice(String id)
    {
        if (String.IsNullOrWhiteSpace(id))
            return null;

        lock (SyncRoot)
        {
            if (Devices.TryGetValue(id, out IosDevice? exact))
                return exact;

            // When several entries match, the one enumerated first wins, and the dictionary does
            // not define that order.
            foreach (IosDevice device in Devices.Values)
            {
                if (EqualsIgnoreCase(device.Udid, id) ||
                    EqualsIgnoreCase(device.Ecid, id) ||
                    EqualsIgnoreCase(device.SerialNumber, id))
                {
                    return device;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Stores the device under its Id and then raises DeviceConnected if the key was new, or
    /// DeviceUpdated if it replaced an entry. A null device or a blank Id is ignored without an
    /// event.
    /// </summary>
    private static void AddOrUpdate(IosDevice device)
    {
        if (device == null || String.IsNullOrWhiteSpace(device.Id))
            return;

        Boolean added;

        lock (SyncRoot)
        {
            // The check and the store happen under one lock, so two threads adding the same new
            // key produce only one DeviceConnected.
            added = !Devices.ContainsKey(device.Id);
            Devices[device.Id] = device;
        }

        // The handler is chosen and invoked outside the lock, so a handler can call DeviceList or
        // any other locking member without running inside the critical section.
        EventHandler<IosDeviceEventArgs>? handler = added
            ? DeviceConnected
            : DeviceUpdated;

        handler?.Invoke(null, new IosDeviceEventArgs(device));
    }

    /// <summary>
    /// Removes the entry stored under id, if any. It marks the removed instance, or the fallback
    /// when nothing was stored, as Disconnected, and always raises DeviceDisconnected.
    /// </summary>
    private static void RemoveDevice(
        String id,
        IosDevice fallback)
    {
        IosDevice? removed = null;

        lock (SyncRoot)
        {
            if (Devices.TryGetValue(id, out removed))
                Devices.Remove(id);
        }

        IosDevice device = removed ?? fallback;

        device.Status =
            IosDeviceStatus.Disconnected;

        DeviceDisconnected?.Invoke(
            null,
            new IosDeviceEventArgs(device));
    }

    /// <summary>
    /// Removes one recovery-side entry, matching by ECID when the event has one and by mode
    /// otherwise. DeviceDisconnected is raised only when an entry was actually removed.
    /// </summary>
    private static void RemoveRecoveryDevice(
        IosMode mode,
        ulong ecid)
    {
        IosDevice? removed = null;

        lock (SyncRoot)
        {
            String? targetKey = null;

            // With a known ECID, the first entry that is not in Normal mode and has a matching
            // ECID string is removed, whatever its recovery-side mode is. For example, ECID 6699
            // matches Ecid "0x0000000000001A2B".
            if (ecid != 0)
            {
                String ecidText =
                    "0x" + ecid.ToString("x16");

                // Matching is by string, so it finds only entries whose Ecid was stored in the
                // same 0x-prefixed 16-digit form.
                foreach (
                    KeyValuePair<String, IosDevice> pair
                    in Devices)
                {
                    Boolean notNormal =
                        pair.Value.Mode != IosMode.Normal;

                    Boolean sameEcid =
                        EqualsIgnoreCase(
                            pair.Value.Ecid,
                            ecidText);

                    if (notNormal && sameEcid)
                    {
                        targetKey = pair.Key;
                        removed = pair.Value;
                        break;
                    }
                }
            }
            else
            {
                // Event không có ECID: chỉ remove nếu mode đó chỉ có 1 thiết bị.
                String? singleKey = null;
                // For example, two Recovery entries give a count of 2, nothing is removed, and
                // Error is raised below.
                IosDevice? singleDevice = null;
                Int32 count = 0;

                foreach (
                    KeyValuePair<String, IosDevice> pair
                    in Devices)
                {
                    if (pair.Value.Mode == mode)
                    {
                        count++;
                        singleKey = pair.Key;
                        singleDevice = pair.Value;
                    }
                }

                if (count == 1)
                {
                    targetKey = singleKey;
                    removed = singleDevice;
                }
            }

            if (!String.IsNullOrWhiteSpace(targetKey))
                Devices.Remove(targetKey);
        }

        // A known ECID with no matching entry returns quietly. Only the ambiguous no-ECID case is
        // reported through Error.
        if (removed == null)
        {
            if (ecid == 0)
            {
                RaiseError(
                    "Recovery remove event không có ECID và không thể xác định duy nhất thiết bị.");
            }

            return;
        }

        removed.Status =
            IosDeviceStatus.Disconnected;

        DeviceDisconnected?.Invoke(
            null,
            new IosDeviceEventArgs(removed));
    }

    /// <summary>
    /// Polls the table every 100 ms and returns the first Recovery entry that is not Disconnected.
    /// It does no native I/O, so it depends on the recovery callback having stored the device.
    /// </summary>
    public static async Task<IosDevice> GetRecoveryModeAsync(
        Int32 timeoutMs,
        CancellationToken cancellationToken)
    {
        DateTime deadline =
            DateTime.UtcNow.AddMilliseconds(timeoutMs);

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            lock (SyncRoot)
            {
                foreach (IosDevice device in Devices.Values)
                {
                    if (device.Mode == IosMode.Recovery &&
                        device.Status !=
                        IosDeviceStatus.Disconnected)
                    {
                        return device;
                    }
                }
            }

            // The deadline is checked after the scan, so a timeout of 0 or less still scans the
            // table once before throwing.
            if (DateTime.UtcNow >= deadline)
            {
                throw new IosException(
                    "Timeout waiting for Recovery Mode.");
            }

            await Task.Delay(100, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    public static Task<IosDevice> GetRecoveryModeAsync(int timeoutMs)
    {
        return GetRecoveryModeAsync(timeoutMs, CancellationToken.None);
    }

    /// <summary>
    /// The default wait is 15 seconds.
    /// </summary>
    public static Task<IosDevice> GetRecoveryModeAsync()
    {
        return GetRecoveryModeAsync(
            15000,
            CancellationToken.None);
    }

    /// <summary>
    /// Accepts hex with or without a "0x" or "0X" prefix. A blank value, "N/A", or text that is not
    /// a valid hex value within 64 bits returns false with the value set to 0.
    /// </summary>
    private static Boolean TryParseEcid(
        String? ecid,
        out ulong value)
    {
        value = 0;

        if (String.IsNullOrWhiteSpace(ecid) ||
            String.Equals(ecid, "N/A", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The prefix is removed before parsing because the HexNumber style does not accept it;
        // "0x1a2b" becomes "1a2b", which parses to 6699.
        return UInt64.TryParse(
            ecid.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? ecid.Substring(2)
                : ecid,
            System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture,
            out value);
    }

    /// <summary>
    /// Decodes a native string with the ANSI marshaller and maps a null pointer to null.
    /// </summary>
    private static String? PtrToString(IntPtr pointer)
    {
        return pointer == IntPtr.Zero
            ? null
            : Marshal.PtrToStringAnsi(pointer);
    }

    /// <summary>
    /// Ordinal comparison that ignores case. Two nulls compare equal, but every caller passes a
    /// non-null second argument.
    /// </summary>
    private static Boolean EqualsIgnoreCase(
        String? first,
        String? second)
    {
        return String.Equals(
            first,
            second,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Invokes the callback synchronously on the current thread, which is a thread-pool thread
    /// inside the Task.Run bodies.
    /// </summary>
    private static void SendStatus(
        Action<String>? callback,
        String message)
    {
        callback?.Invoke(message);
    }

    /// <summary>
    /// Raises Error with a null sender, on whichever thread detected the problem.
    /// </summary>
    private static void RaiseError(String message)
    {
        Error?.Invoke(null, message);
    }
}
