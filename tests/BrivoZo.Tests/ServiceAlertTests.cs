/*
 * Registers the phone for three days and waits for the heartbeat to show it. Then checks that the
 * hub button and the Service light each raise an alert with the service state.
 */
namespace BrivoZo.Tests;

/// <summary>
/// The service state, last error and memo on request.
/// </summary>
public class ServiceAlertTests : IClassFixture<ServiceHost>
{
    readonly ServiceHost _host;

    public ServiceAlertTests(ServiceHost host) { _host = host; }

    [Fact]
    public void ServiceAndHubShowTheStateAndTheServicesMemo()
    {
        using var phone = new PhoneProcess("Hub", _host.Url);
        _host.Service.Register(phone.StartAndReadId(), DateTime.Today.AddDays(3));
        phone.WaitForScreen("(3 days)", 20);

        phone.Send("tap Open Service Hub & App News");
        // The memo comes from the service; sending yes answers the OK button.
        phone.WaitFor("[alert] BrivoZo: Service: Connected, registered / Last error: none / Memo: Maintenance on Sunday [OK]");
        phone.Send("yes");
        phone.Send("tap Service");
        phone.WaitFor("[alert] BrivoZo: Service: Connected, registered");
    }
}
