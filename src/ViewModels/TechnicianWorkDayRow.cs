/*
 * Holds one weekday's row of a technician's schedule, with a label, a working flag and opening and
 * closing times as text, and notifies bound views when those change.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace dalsaNo.ViewModels;

public partial class TechnicianWorkDayRow : ObservableObject
{
    /// <summary>
    /// Unlike the generated properties below, Day raises no change notification when set.
    /// </summary>
    public DayOfWeek Day { get; set; }
    [ObservableProperty] private string _dayLabel = string.Empty;
    [ObservableProperty] private bool _working = true;
    /// <summary>
    /// The times are stored as plain text, and nothing here parses or checks them.
    /// </summary>
    [ObservableProperty] private string _openText = "9:00 AM";
    [ObservableProperty] private string _closeText = "7:00 PM";
}
