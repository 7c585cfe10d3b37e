using System.ComponentModel;
using System.Windows.Controls;

namespace MultiServerSync.Services;

// Puts a grid's saved sort back and records every new one in
// the settings ("SortMemberPath:direction" per key), so the
// chosen sort is kept.
public static class GridSort
{
    public static void Keep(DataGrid grid, string key)
    {
        // An empty key means the grid's sort is not kept.
        if (string.IsNullOrEmpty(key))
            return;

        Restore(grid, key);
        // The grid clears its sort whenever its ItemsSource changes, so the saved one goes back then.
        DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(DataGrid))
            .AddValueChanged(grid, (_, _) => Restore(grid, key));

        grid.Sorting += (_, e) =>
        {
            // The grid sorts after this event: ascending, unless the column is ascending already.
            var next = e.Column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
            AppState.Current.Settings.GridSort[key] = e.Column.SortMemberPath + ":" + next;
        };
    }

    private static void Restore(DataGrid grid, string key)
    {
        if (AppState.Current.Settings.GridSort.TryGetValue(key, out var saved)
            && saved.Split(':') is [var member, var text]
            && Enum.TryParse<ListSortDirection>(text, out var direction))
        {
            grid.Items.SortDescriptions.Clear();
            grid.Items.SortDescriptions.Add(new SortDescription(member, direction));
            foreach (var column in grid.Columns.Where(c => c.SortMemberPath == member))
                column.SortDirection = direction;
        }
    }
}
