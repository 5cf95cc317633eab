using dalsaNo.Models;

namespace dalsaNo.ViewModels;

/// <summary>One entry of the employee form's role picker: the stored role and the label shown for it.</summary>
public sealed record RoleChoice(EmployeeRole Role, string Label)
{
    public override string ToString() => Label;
}
