using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services;

/// <summary>
/// Online schedule publishing stub.
/// </summary>
public sealed class AppointmentService : IAppointmentService
{
    /// <summary>
    /// Completes without publishing anything.
    /// </summary>
    public Task PublishOnlineScheduleAsync() => Task.CompletedTask;
}
