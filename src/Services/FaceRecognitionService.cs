using System.Drawing;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.Interfaces;

namespace dalsaNo.Services;

/// <summary>
/// Offline face sign-in over <see cref="FaceBiometrics"/>: an enrolled photo becomes a descriptor
/// file next to the avatars, and a live camera frame is matched against every active enrolled
/// employee.
/// </summary>
public sealed class FaceRecognitionService : IFaceRecognitionService
{
    /// <summary>Lowest similarity that counts as the same face.</summary>
    private const double MatchThreshold = 0.82;

    private readonly IEmployeeRepository _employees;
    private readonly IBarcodeCameraService _camera;

    public FaceRecognitionService(IEmployeeRepository employees, IBarcodeCameraService camera)
    {
        _employees = employees;
        _camera = camera;
    }

    public bool IsAvailable => true;

    public string StatusMessage { get; private set; } = "Face sign-in is ready.";

    public async Task<(bool Success, string Message)> EnrollAsync(int employeeId, string imagePath)
    {
        var employee = await _employees.GetByIdAsync(employeeId);
        if (employee == null)
            return (false, "Employee not found.");
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            return (false, "The photo file is missing.");

        float[]? descriptor;
        try
        {
            descriptor = await Task.Run(() =>
            {
                using var photo = new Bitmap(imagePath);
                return FaceBiometrics.Describe(photo, FaceBiometrics.DetectFace(photo));
            });
        }
        catch (Exception ex)
        {
            return (false, "Could not read the photo. " + ex.Message);
        }

        if (descriptor == null)
        {
            StatusMessage = "No face found in the photo. Face the camera in good light and try again.";
            return (false, StatusMessage);
        }

        var path = TemplatePath(employeeId);
        await File.WriteAllBytesAsync(path, ToBytes(descriptor));
        employee.FaceTemplatePath = path;
        employee.FaceEnrolled = true;
        employee.UpdatedAt = DateTime.UtcNow;
        await _employees.UpdateAsync(employee);
        StatusMessage = $"Face saved for {employee.FullName}.";
        return (true, StatusMessage);
    }

    /// <summary>Returns null when no enrolled face is seen before the timeout or the cancel.</summary>
    public async Task<FaceMatchResult> IdentifyAsync(CancellationToken cancellationToken = default, int captureTimeoutMs = 8000)
    {
        var enrolled = await LoadTemplatesAsync();
        if (enrolled.Count == 0)
        {
            StatusMessage = "Nobody has enrolled a face yet.";
            return null!;
        }

        var startedHere = !_camera.IsRunning && _camera.Start();
        try
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(500, captureTimeoutMs));
            while (DateTime.UtcNow < deadline && !cancellationToken.IsCancellationRequested)
            {
                using var frame = _camera.TryCloneLatestFrame();
                if (frame != null)
                {
                    var probes = await Task.Run(() => FaceBiometrics.ProbeDescriptors(frame), cancellationToken);
                    var best = probes
                        .SelectMany(p => enrolled.Select(e => (e.Id, e.Name, Score: FaceBiometrics.Similarity(p, e.Descriptor))))
                        .OrderByDescending(m => m.Score)
                        .FirstOrDefault();
                    if (best.Id > 0 && best.Score >= MatchThreshold)
                    {
                        StatusMessage = $"Recognized {best.Name}.";
                        return new FaceMatchResult(best.Id, best.Name, best.Score);
                    }
                }

                await Task.Delay(150, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            if (startedHere)
                _camera.Stop();
        }

        StatusMessage = "No enrolled face recognized.";
        return null!;
    }

    public async Task<FaceMatchResult> SimulateIdentifyAsync(int employeeId)
    {
        var employee = await _employees.GetByIdAsync(employeeId);
        return employee is { IsActive: true, FaceEnrolled: true }
            ? new FaceMatchResult(employee.Id, employee.FullName, 1.0)
            : null!;
    }

    private async Task<List<(int Id, string Name, float[] Descriptor)>> LoadTemplatesAsync()
    {
        var list = new List<(int, string, float[])>();
        foreach (var e in await _employees.GetActiveAsync())
        {
            if (!e.FaceEnrolled || string.IsNullOrWhiteSpace(e.FaceTemplatePath) || !File.Exists(e.FaceTemplatePath))
                continue;
            var bytes = await File.ReadAllBytesAsync(e.FaceTemplatePath);
            if (bytes.Length == FaceBiometrics.DescriptorLength * sizeof(float))
                list.Add((e.Id, e.FullName, FromBytes(bytes)));
        }
        return list;
    }

    private static string TemplatePath(int employeeId)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "dalsaNo", "Faces");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, $"employee-{employeeId}.face");
    }

    private static byte[] ToBytes(float[] descriptor)
    {
        var bytes = new byte[descriptor.Length * sizeof(float)];
        Buffer.BlockCopy(descriptor, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    private static float[] FromBytes(byte[] bytes)
    {
        var descriptor = new float[bytes.Length / sizeof(float)];
        Buffer.BlockCopy(bytes, 0, descriptor, 0, bytes.Length);
        return descriptor;
    }
}
