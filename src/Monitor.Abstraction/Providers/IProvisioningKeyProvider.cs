/*
 * Supplies a provisioning key and a registration id, either of which may be null.
 */
namespace Monitor.Abstraction.Providers;

public interface IProvisioningKeyProvider
{
    string? GetProvisioningKey();
    string? GetRegistrationId();
}
