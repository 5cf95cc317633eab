using System.Reflection;

namespace dalsaNo.Tests.Reports;

/// <summary>
/// A stand-in for a UI-side interface (sign-in session, touch pads, dialogs, toasts): members answer
/// from <see cref="On"/> by name ("get_CanCloseDay", "PromptAmountAsync"), else with an empty value.
/// </summary>
public class Fake : DispatchProxy
{
    public Dictionary<string, Func<object?[]?, object?>> On { get; } = new();

    public static T Of<T>(params (string Member, Func<object?[]?, object?> Answer)[] answers) where T : class
    {
        var fake = DispatchProxy.Create<T, Fake>();
        foreach (var (member, answer) in answers) ((Fake)(object)fake).On[member] = answer;
        return fake;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        if (On.TryGetValue(method!.Name, out var answer)) return answer(args);
        var type = method.ReturnType;
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var inner = type.GetGenericArguments()[0];
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(inner)
                .Invoke(null, new[] { inner.IsValueType ? Activator.CreateInstance(inner) : null });
        }
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}
