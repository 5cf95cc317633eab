/*
 * Reads and updates employees and their per-day shift status rows through the EF Core context,
 * with every query wrapped in RunAsync from the base repository. Employee lookups return only
 * active staff, and lists come back untracked and sorted by full name. Single-row lookups stay
 * tracked, so later edits to those rows can be saved. The shift methods find a day's row by
 * scanning the employee's newest rows in memory and close shifts left open. UpsertDailyStatusAsync
 * and SetBreakMinutesAsync edit the rows that GetDailyStatusAsync finds, and DeleteStaffAsync
 * soft-deletes a person and records their SyncId in the salon settings.
 */
using dalsaNo.Helpers;
using dalsaNo.Models;
using dalsaNo.Repositories.Interfaces;
using dalsaNo.Services.StationSync;
using Microsoft.EntityFrameworkCore;

namespace dalsaNo.Repositories;

/// <summary>
/// Extends the generic Repository&lt;Employee&gt;, whose DbSet, Context and RunAsync every method
/// here uses.
/// </summary>
public class EmployeeRepository : Repository<Employee>, IEmployeeRepository
{
    public EmployeeRepository(Data.SalonDbContext context, Data.SalonDbGate gate) : base(context, gate) { }

    /// <summary>
    /// This is a tracked lookup by stored hash that inactive rows never match; if several active
    /// rows share the hash, the query returns whichever row the database yields first.
    /// </summary>
    public Task<Employee?> GetByPasscodeHashAsync(string passcodeHash)
        => RunAsync(() => DbSet.FirstOrDefaultAsync(e => e.PasscodeHash == passcodeHash && e.IsActive));

    public Task<IReadOnlyList<Employee>> GetActiveAsync()
        => RunAsync(async () => (IReadOnlyList<Employee>)await DbSet
            .Where(e => e.IsActive).AsNoTracking().OrderBy(e => e.FullName).ToListAsync());

    /// <summary>
    /// Returns every active employee with this hash, untracked and sorted by name, so more than one
    /// match is visible rather than just the first.
    /// </summary>
    public Task<IReadOnlyList<Employee>> GetActiveByPasscodeHashAsync(string passcodeHash)
        => RunAsync(async () => (IReadOnlyList<Employee>)await DbSet
            .Where(e => e.IsActive && e.PasscodeHash == passcodeHash)
            .AsNoTracking().OrderBy(e => e.FullName).ToListAsync());

    public Task<Employee?> GetByLoginQrTokenAsync(string token)
        => RunAsync(async () =>
        {
            // A null, empty or blank token returns null without querying, so such a token never
            // matches a row.
            if (string.IsNullOrWhiteSpace(token)) return null;
            return await DbSet.FirstOrDefaultAsync(e => e.LoginQrToken == token && e.IsActive);
        });

    public Task<IReadOnlyList<Employee>> SearchActiveAsync(string query)
        => RunAsync(async () =>
        {
            // A null query becomes empty, and an empty or blank query returns all active staff
            // sorted by name.
            string q = (query ?? string.Empty).Trim();
            IQueryable<Employee> baseQ = DbSet.Where(e => e.IsActive).AsNoTracking();
            if (string.IsNullOrWhiteSpace(q))
                return (IReadOnlyList<Employee>)await baseQ.OrderBy(e => e.FullName).ToListAsync();
            // Matching is a case-insensitive substring search over name, phone (skipped when
            // null), position and role name; for example, "man" matches the role Manager.
            string like = q.ToLowerInvariant();
            var list = await baseQ
                .Where(e =>
                    e.FullName.ToLower().Contains(like)
                    || (e.Phone != null && e.Phone.ToLower().Contains(like))
                    || e.Position.ToLower().Contains(like)
                    || e.Role.ToString().ToLower().Contains(like))
                .OrderBy(e => e.FullName)
                .ToListAsync();
            return (IReadOnlyList<Employee>)list;
        });

    public Task<EmployeeDailyStatus?> GetDailyStatusAsync(int employeeId, DateTime date)
        => RunAsync(async () =>
        {
            DateTime day = date.Date;
            // Kéo ~3 tuần bản ghi mới nhất rồi lọc theo ngày trong bộ nhớ.
            const int recentRows = 21;
            // Only the 21 rows with the highest Id for this employee are searched, so null is
            // returned for a day whose row is older than those. The row comes back tracked, which
            // lets callers here save edits to it.
            List<EmployeeDailyStatus> recent = await Context.EmployeeDailyStatuses
                .Where(s => s.EmployeeId == employeeId)
                .OrderByDescending(s => s.Id)
                .Take(recentRows)
                .ToListAsync();
            // Only the date parts are compared, so a stored Date carrying a time still matches. If
            // one day has several rows, the one with the highest Id wins.
            return recent.FirstOrDefault(s => s.Date.Date == day);
        });

    public Task<IReadOnlyList<EmployeeDailyStatus>> GetDailyStatusesInRangeAsync(
        DateTime from, DateTime toExclusive)
        => RunAsync(async () =>
        {
            // Both bounds are cut to midnight, so day 3 at 15:00 up to day 5 at 08:00 covers days
            // 3 and 4.
            DateTime start = from.Date, end = toExclusive.Date;
            // All rows that have a login time are loaded untracked; the date filter and the sort
            // by employee and then date run in memory.
            List<EmployeeDailyStatus> rows = await Context.EmployeeDailyStatuses.AsNoTracking()
                .Where(s => s.LoginTime != null)
                .ToListAsync();
            return (IReadOnlyList<EmployeeDailyStatus>)rows
                .Where(s => s.Date.Date >= start && s.Date.Date < end)
                .OrderBy(s => s.EmployeeId).ThenBy(s => s.Date)
                .ToList();
        });

    public Task CloseOpenShiftsBeforeAsync(int employeeId, DateTime day, TimeSpan? storeClose = null)
        => RunAsync(async () =>
        {
            DateTime cutoff = day.Date;
            // Only this employee's 21 newest open rows are considered, meaning rows with a login
            // set and no logout.
            List<EmployeeDailyStatus> rows = await Context.EmployeeDailyStatuses
                .Where(s => s.EmployeeId == employeeId && s.LogoutTime == null && s.LoginTime != null)
                .OrderByDescending(s => s.Id)
                .Take(21)
                .ToListAsync();
            // Only rows dated before `day` are closed, so an open shift on `day` itself stays
            // open. The logout time comes from ShiftHours.ForgottenLogout, and the save runs only
            // when at least one row changed.
            List<EmployeeDailyStatus> stale = rows.Where(s => s.Date.Date < cutoff).ToList();
            if (stale.Count > 0)
            {
                foreach (EmployeeDailyStatus s in stale)
                    s.LogoutTime = ShiftHours.ForgottenLogout(s.LoginTime!.Value, storeClose);
                await Context.SaveChangesAsync();
            }
        });

    // Tự tan ca hàng loạt: mọi ca đăng nhập đúng ngày `day` còn mở được đóng
    // tại `closeTime` (nếu giờ đóng không sau 0h thì dùng 23:59:59 của ngày đó).
    public Task<int> CloseOpenShiftsOnAsync(DateTime day, TimeSpan closeTime)
        => RunAsync(async () =>
        {
            DateTime dayStart = day.Date;
            // A close time of 20:00 gives 20:00 on `day`; a close time of 00:00 or a negative one
            // is not after midnight, so 23:59:59 of `day` is used.
            DateTime logoutAt = dayStart.Add(closeTime);
            if (logoutAt <= dayStart) logoutAt = dayStart.AddDays(1).AddSeconds(-1);
            // Every open shift across all employees is loaded, then narrowed in memory to those
            // dated `day`.
            List<EmployeeDailyStatus> rows = await Context.EmployeeDailyStatuses
                .Where(s => s.LogoutTime == null && s.LoginTime != null)
                .ToListAsync();
            List<EmployeeDailyStatus> stale = rows.Where(s => s.Date.Date == dayStart).ToList();
            foreach (EmployeeDailyStatus s in stale)
            {
                DateTime t = logoutAt;
                // The logout must come after the login: with a login at 21:30 and logoutAt at
                // 20:00, the shift is closed at 21:31.
                if (s.LoginTime is DateTime li && t <= li) t = li.AddMinutes(1);
                s.LogoutTime = t;
            }
            if (stale.Count > 0) await Context.SaveChangesAsync();
            // Returns how many shifts were closed; zero means no save was run.
            return stale.Count;
        });

    public Task<EmployeeDailyStatus> UpsertDailyStatusAsync(EmployeeDailyStatus status)
        => RunAsync(async () =>
        {
            // The lookup goes through GetDailyStatusAsync, so only a row among the employee's 21
            // newest can be updated; otherwise the status is inserted as a new row.
            EmployeeDailyStatus? existing = await GetDailyStatusAsync(status.EmployeeId, status.Date);
            if (existing == null)
            {
                await Context.EmployeeDailyStatuses.AddAsync(status);
                await Context.SaveChangesAsync();
                return status;
            }

            // A null incoming login keeps the stored one. Every other field, LogoutTime included,
            // is overwritten as given, so passing a null LogoutTime reopens the shift.
            existing.LoginTime = status.LoginTime ?? existing.LoginTime;
            existing.LogoutTime = status.LogoutTime;
            existing.BreakMinutes = status.BreakMinutes;
            existing.WorkedMinutes = status.WorkedMinutes;
            existing.TotalTurns = status.TotalTurns;
            existing.PendingHalfTurn = status.PendingHalfTurn;
            existing.TotalTips = status.TotalTips;
            existing.IsOnBreak = status.IsOnBreak;
            existing.TotalRevenue = status.TotalRevenue;
            existing.TotalDurationMinutes = status.TotalDurationMinutes;
            existing.AverageDurationMinutes = status.AverageDurationMinutes;
            existing.LastTurnTime = status.LastTurnTime;
            existing.IsLateArrival = status.IsLateArrival;
            existing.IsEarlyLeave = status.IsEarlyLeave;

            await Context.SaveChangesAsync();
            return existing;
        });

    public Task SetBreakMinutesAsync(int employeeId, DateTime day, int minutes)
        => RunAsync(async () =>
        {
            // CHỈ cập nhật giờ nghỉ — không đụng tới giờ tan ca.
            EmployeeDailyStatus? row = await GetDailyStatusAsync(employeeId, day);
            if (row == null) return;
            // Minutes are clamped to one day, so -5 becomes 0 and 2000 becomes 1440; if there is
            // no row for that day, nothing is changed.
            row.BreakMinutes = Math.Clamp(minutes, 0, 1440);
            await Context.SaveChangesAsync();
        });

    public Task DeleteStaffAsync(int employeeId)
        => RunAsync(async () =>
        {
            Employee? emp = await Context.Employees.FirstOrDefaultAsync(e => e.Id == employeeId);
            if (emp == null) return;

            // Nếu là tài khoản Admin/Manager cuối cùng -> bắt buộc phải giữ lại để không mất quyền quản trị
            if (emp.Role == EmployeeRole.Owner || emp.Role == EmployeeRole.Manager)
            {
                // The count includes this employee when active, so a result of 1 means they are
                // the only active Owner or Manager. An inactive Owner or Manager passes without
                // error.
                int adminCount = await Context.Employees.CountAsync(e => (e.Role == EmployeeRole.Owner || e.Role == EmployeeRole.Manager) && e.IsActive);
                if (adminCount <= 1 && emp.IsActive)
                {
                    throw new InvalidOperationException("Không thể tự xoá tài khoản Admin/Chủ tiệm cuối cùng. Hãy tạo/giữ admin khác, hoặc đăng nhập super admin dự phòng để khôi phục.");
                }
            }

            // Xóa mềm: không xoá dòng Employee để lịch sử đơn hàng vẫn đủ cho báo cáo.
            // Dọn trạng thái ca, rồi khoá đăng nhập.
            await Context.EmployeeDailyStatuses
                .Where(s => s.EmployeeId == emp.Id)
                .ExecuteDeleteAsync();
            // Overwriting the hash with a value built from the Id and the current ticks means the
            // old passcode never matches this row again. It also keeps the value distinct from
            // other removed staff.
            // The tracked row is changed (not a bulk update), so lists read from this context see it.
            emp.IsActive = false;
            emp.PasscodeHash = $"REMOVED_{emp.Id}_{DateTime.UtcNow.Ticks}";
            // The SyncId joins the removed list that the register copy carries, so the other
            // registers drop this person too and no copy brings them back.
            var settings = await Context.SalonSettings.FirstOrDefaultAsync();
            if (settings != null)
            {
                // If no settings row exists, the SyncId is not recorded anywhere.
                var removed = StationEmployeeRemoval.Parse(settings.RemovedEmployeeSyncIdsJson);
                removed.Add(emp.SyncId);
                settings.RemovedEmployeeSyncIdsJson = StationEmployeeRemoval.Format(removed);
            }
            // The shift rows were already removed by ExecuteDeleteAsync, which runs against the
            // database at once; this save writes the flag, the hash and the settings change.
            await Context.SaveChangesAsync();
        });
}
