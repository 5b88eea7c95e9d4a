using System.Reflection;
using System.Windows.Forms;
using FenteVan.Core.Models;
using FenteVan.UI.Forms;
using Xunit;

namespace FenteVan.Tests;

/// <summary>The forms under Xvfb (the README's test command gives it a display).</summary>
public class MainFormTests : TestData
{
    [Fact]
    public void TaskList_EnabledCheckboxSavesAtOnce()
    {
        var task = AddTask("a", "b");
        using var form = new MainForm();
        form.Show();
        var grid = (DataGridView)typeof(MainForm).GetField("_grid", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

        // What a click on the box does: edit the cell, flip its value, end the edit.
        grid.CurrentCell = grid.Rows[0].Cells["colEnabled"];
        Assert.True(grid.BeginEdit(false));
        var box = (IDataGridViewEditingCell)grid.CurrentCell;
        box.EditingCellFormattedValue = false;
        box.EditingCellValueChanged   = true;
        grid.EndEdit();

        Assert.False(Repo.GetTask(task.Id)!.IsEnabled);
        Assert.Equal("-", grid.Rows[0].Cells["colNextRun"].Value);
    }

    [Fact]
    public void EditTask_SavesTheStoredSecondsInterval()
    {
        var task = AddTask("a", "b", t => t.Schedule = new ScheduleConfig { Type = ScheduleType.EverySeconds, IntervalSeconds = 10 });
        using var form = new TaskEditForm(Repo, task);
        form.Show();

        ((Button)form.AcceptButton).PerformClick();

        Assert.Equal(10, Repo.GetTask(task.Id)!.Schedule.IntervalSeconds);
    }
}
