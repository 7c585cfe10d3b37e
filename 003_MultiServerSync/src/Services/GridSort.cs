using System.Windows.Controls;

namespace MultiServerSync.Services;

public static class GridSort
{
    public static void Keep(DataGrid grid, string key)
    {
        var deco = grid.GetValue(Deco.DecoProperty) as DataGridDataGridControllerDeco;
        var oldKey = deco?.Key;
        // The grid is pointed back at the old key's collection first, so the old controller is the
        // one read below.
        if (oldKey != null) grid.ItemsSource = ((TaskStore)App.Tasks).GetTaskCollection(oldKey);
        // A null key just restores the old source and stops there.
        if (key == null) return;

        // Read before the switch: afterwards the deco holds the new source's controller.
        var oldController = deco?.GridSortController;
        grid.ItemsSource = ((TaskStore)App.Tasks).GetTaskCollection(key);
        // The first binding, with no old key, has no sort order to carry over.
        if (oldKey == null) return;

        var newDeco = grid.GetValue(Deco.DecoProperty) as DataGridDataGridControllerDeco;
        if (newDeco?.GridSortController is DataGridSortController controller)
        {
            // With no old sort controller the new grid starts unsorted; otherwise the old sort
            // descriptions are copied in the same order.
            if (oldController is not DataGridSortController old)
                controller.ClearSorting();
            else
            {
                controller.gridSortDescriptions.Clear();
                for (var i = 0; i < old.gridSortDescriptions.Count; i++)
                    controller.gridSortDescriptions.Add(old.gridSortDescriptions[i]);
            }
        }
    }
}
