/*
 * Contract of two parameterless boolean queries; implementations decide their values.
 */
namespace PixDefault;

public interface ICloudStatusProvider
{
    public bool GetForceOfflineNoWait();

    public bool GetForceOfflineWaitWhileStale();

}
