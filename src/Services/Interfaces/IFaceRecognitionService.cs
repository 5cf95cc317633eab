/*
 * Face recognition: enroll an employee from an image path, identify live with an 8000 ms default
 * capture timeout, or simulate a match.
 */
namespace dalsaNo.Services.Interfaces;

public interface IFaceRecognitionService
{
    bool IsAvailable { get; }
    string StatusMessage { get; }
    Task<(bool Success, string Message)> EnrollAsync(int employeeId, string imagePath);
    Task<FaceMatchResult> IdentifyAsync(CancellationToken cancellationToken = default, int captureTimeoutMs = 8000);
    Task<FaceMatchResult> SimulateIdentifyAsync(int employeeId);
}
