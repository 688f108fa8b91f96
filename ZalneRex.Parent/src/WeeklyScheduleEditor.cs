/*
 * Shows a weekly schedule as a grid with one row per time block, grouped by weekday. The
 * constructor seeds one row per day with Monday to Friday checked. LoadSchedule clears the grid
 * and rebuilds it from a policy. BuildSchedule reads the checkboxes and pickers back into a flat
 * list of windows. AddBlock is the only place rows are created, so it keeps the grid rows and the
 * _blocks lists in step.
 */
using ZalneRex.Core.Models;

namespace ZalneRex.Parent;

/// <summary>
/// Displays the real weekly policy as editable day rows. A day may contain
/// multiple time blocks, each with its own Start and End.
/// </summary>
internal sealed class WeeklyScheduleEditor : UserControl
{
    /// <summary>
    /// Holds the controls of one row so BuildSchedule can read their values later.
    /// </summary>
    private sealed record Block(CheckBox Enabled, FriendlyTimePicker Start, FriendlyTimePicker End);

    private readonly TableLayoutPanel _layout = new()
    {
        AutoSize = true,
        ColumnCount = 5,
        Padding = Padding.Empty,
        Margin = Padding.Empty
    };

    /// <summary>
    /// Lists each day's blocks in the order they were added; the first block of a day is the one
    /// labelled with the day name.
    /// </summary>
    private readonly Dictionary<DayOfWeek, List<Block>> _blocks = [];

    public WeeklyScheduleEditor()
    {
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115F));
        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        Controls.Add(_layout);
        // DayOfWeek starts at Sunday, so rows run from Sunday to Saturday.
        foreach (var day in (DayOfWeek[])Enum.GetValues(typeof(DayOfWeek)))
        {
            AddBlock(day, new DailyScheduleWindow
            {
                Day = day,
                Enabled = day >= DayOfWeek.Monday && day <= DayOfWeek.Friday
            });
        }
    }

    public void LoadSchedule(SchedulePolicy schedule)
    {
        SuspendLayout();
        _layout.SuspendLayout();
        try
        {
            // The old rows are disposed, not only removed, so their window handles are released.
            foreach (var control in _layout.Controls.Cast<Control>().ToArray()) control.Dispose();
            _layout.Controls.Clear();
            // AddBlock takes its row index from RowCount, so it must restart at zero before rows
            // are added again.
            _layout.RowCount = 0;
            _blocks.Clear();
            // A policy with no DailyWindows is turned into one window per day from its flat Days,
            // Start and End. For example, Days {Monday, Tuesday} with Start 08:00 checks Monday
            // and Tuesday; every day gets the same Start and End.
            var windows = schedule.DailyWindows.Count > 0
                ? schedule.DailyWindows
                : ((DayOfWeek[])Enum.GetValues(typeof(DayOfWeek))).Select(day => new DailyScheduleWindow
                {
                    Day = day,
                    Enabled = schedule.Days.Contains(day),
                    Start = schedule.Start,
                    End = schedule.End
                }).ToArray();

            foreach (var day in (DayOfWeek[])Enum.GetValues(typeof(DayOfWeek)))
            {
                var dayWindows = windows.Where(window => window.Day == day).ToArray();
                // A day with no window still gets one row, so all seven days always appear.
                if (dayWindows.Length == 0)
                {
                    AddBlock(day, new DailyScheduleWindow { Day = day });
                    continue;
                }

                foreach (var window in dayWindows)
                {
                    AddBlock(day, window);
                }
            }
        }
        finally
        {
            _layout.ResumeLayout(true);
            ResumeLayout(true);
        }
    }

    /// <summary>
    /// Unchecked blocks are also written out, with Enabled false. Only the time of day of each
    /// picker is kept.
    /// </summary>
    public SchedulePolicy BuildSchedule() => new()
    {
        DailyWindows = _blocks
            .SelectMany(pair => pair.Value.Select(block => new DailyScheduleWindow
            {
                Day = pair.Key,
                Enabled = block.Enabled.Checked,
                Start = block.Start.Value.TimeOfDay,
                End = block.End.Value.TimeOfDay
            }))
            .ToArray()
    };

    private void AddBlock(DayOfWeek day, DailyScheduleWindow window)
    {
        // The day's list is created on first use.
        if (!_blocks.TryGetValue(day, out var dayBlocks))
            _blocks[day] = dayBlocks = [];
        var enabled = new CheckBox
        {
            Text = dayBlocks.Count == 0 ? day.ToString() : "Additional block",
            Checked = window.Enabled,
            AutoSize = true,
            Margin = new Padding(0, 3, 8, 3)
        };
        // Each picker holds today's date plus the window's time; only the time part is read back.
        var start = new FriendlyTimePicker { Value = DateTime.Today.Add(window.Start) };
        var end = new FriendlyTimePicker { Value = DateTime.Today.Add(window.End) };

        // The post-increment returns the old count as this row's index and reserves the next one.
        var row = _layout.RowCount++;
        _layout.Controls.Add(enabled, 0, row);
        _layout.Controls.Add(start, 1, row);
        _layout.Controls.Add(new Label
        {
            Text = "to",
            AutoSize = true,
            Padding = new Padding(5, 8, 5, 0),
            ForeColor = Color.FromArgb(91, 99, 118)
        }, 2, row);
        _layout.Controls.Add(end, 3, row);

        var addTime = new Button
        {
            Text = "+ time block",
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(6, 3, 0, 3)
        };
        // A click appends a new checked row at the bottom of the grid, not directly under this
        // day's existing rows.
        addTime.Click += (_, _) => AddBlock(day, new DailyScheduleWindow { Day = day, Enabled = true });
        _layout.Controls.Add(addTime, 4, row);

        // The block is added last, so the label test above counts only the blocks added earlier.
        dayBlocks.Add(new Block(enabled, start, end));
    }
}
