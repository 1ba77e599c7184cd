/*
 * Maps a group of detection payloads into one D2cEnvelope. The machine name is taken from the
 * first payload only, and every payload becomes one event, in list order.
 */
namespace Monitor.Telemetry.D2C;

internal static class D2cEnvelopeExtensions
{
    /// <summary>
    /// Builds the envelope for the detections of one SHA-1: one event per payload.
    /// </summary>
    public static D2cEnvelope ToD2cEnvelope(this IReadOnlyList<DetectionPayload> payloads) => new()
    {
        Device = new D2cDevice { MachineName = payloads[0].Device.MachineName },
        Events = payloads.Select(p => new D2cEvent
        {
            Process = new D2cProcess { Name = p.Process.Name, Path = p.Process.Path, User = ToD2cUser(p.Process.User) },
            File = new D2cFile
            {
                Sha1 = p.File.Sha1,
                Path = p.File.Path,
                PreviousPath = p.File.PreviousPath,
                Size = p.File.Size,
                Storage = p.File.Storage,
            },
            EventType = p.EventType,
            Confidence = p.Confidence,
            Timestamp = p.Timestamp,
            Session = new D2cSession { Users = p.ActiveUsers.Select(ToD2cUser).ToList() },
            Detection = p.Detection,
        }).ToList(),
    };

    private static D2cUser ToD2cUser(UserPayload user) => new() { Username = user.Username, Domain = user.Domain, Id = user.Id };
}
