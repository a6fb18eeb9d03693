using NorvoLio.Desktop.Core;
using NorvoLio.Desktop.Enrollment;
using NorvoLio.Desktop.Network;
using NorvoLio.Desktop.Renewal;
using NorvoLio.Desktop.Security;
using NorvoLio.Desktop.Update;

namespace NorvoLio.Desktop;

/// <summary>
/// One instance of each service on the AppPaths files. The coordinator, the control client and
/// renewal share the same stores and key store.
/// </summary>
public sealed class DesktopServices
{
    public DesktopServices()
    {
        var keyStore = new WindowsDeviceKeyStore();
        State = new StateStore(AppPaths.StateFile);
        Enrollment = new EnrollmentCoordinator(State, new SecretStateStore(AppPaths.SecretStateFile), keyStore);
        Control = new ControlApiClient(State, keyStore);
        RejectedIdentity = new RejectedIdentityCleaner(State, keyStore);
        Renewal = new RenewalService(State, keyStore);
        RenewalTask = new RenewalTask();
        Updates = new UpdateService(AppPaths.UpdateStateFile, AppPaths.UpdateDirectory);
    }

    public StateStore State { get; }

    public EnrollmentCoordinator Enrollment { get; }

    public ControlApiClient Control { get; }

    public RejectedIdentityCleaner RejectedIdentity { get; }

    public RenewalService Renewal { get; }

    public RenewalTask RenewalTask { get; }

    public UpdateService Updates { get; }
}
