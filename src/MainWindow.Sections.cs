/*
 * Home fills the home page in one of two ways. When the queue is empty it shows a centred empty
 * state with an import button. Otherwise it builds a toolbar with sort, choose, clear and
 * batch-download controls above one row per task. It only adds children to Body and HomeHeader and
 * does not remove any. Changing the sort order saves the preferences, scrolls to the top and
 * renders again.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Brivizo;

public partial class MainWindow
{
    void Home()
    {
        // The tasks are copied into a list so the empty check and the row loop see the same set.
        var tasks = library.Home.ToList();
        if (tasks.Count == 0)
        {
            PageScroll.ScrollToTop();
            var icon = new VectorIcon("photos", 88) { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 24) };
            icon.SetResourceReference(VectorIcon.ForegroundProperty, "MutedText");
            var importButton = Button("添加图片", Choose,
                true, "plus");
            AutomationProperties.SetAutomationId(importButton, "home.import");
            var emptyStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            emptyStack.Children.Add(icon);
            emptyStack.Children.Add(importButton);
            // A positive importing count adds the indicator under the button.
            if (importing > 0)
                emptyStack.Children.Add(ImportProgress());
            var empty = new Border { Child = emptyStack, Background = Brushes.Transparent };
            // Binding the height to the viewport's height lets the centred stack sit in the middle
            // of the visible area.
            empty.SetBinding(HeightProperty, new System.Windows.Data.Binding("ViewportHeight") { Source = PageScroll });
            Body.Children.Add(empty);
            return;
        }

        var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        var choose = Button("选择图片", Choose, true, "plus");
        // The picked index is cast straight to HomeQueueOrder, so these three items must stay in
        // the enum's order.
        var order = Pick(["导入顺序", "像素大小 ↓", "文件大小 ↓"], (int)library.Preferences.EffectiveHomeOrder, index =>
        { library.Preferences.HomeOrder = (HomeQueueOrder)index; Persist("home"); PageScroll.ScrollToTop(); Render(); });
        AutomationProperties.SetName(order, L.T("排序"));
        order.VerticalAlignment = VerticalAlignment.Center;
        order.Margin = new Thickness(0, 0, 8, 0);
        var actions = Row(
            Button("清除队列", () => RemoveHomeTasks(library.Home.Select(task => task.Id).ToList()), false, "trash"));
        var completed = tasks.Where(task => task.State == TaskState.Complete).ToList();
        if (completed.Count > 0)
        {
            // The label counts only completed tasks, and only those are handed to the batch
            // download.
            var download = BatchDownloadButton("home", $"{WebCopy.Get("batch_download")}（{completed.Count} 张）", completed);
            download.SetResourceReference(Control.ForegroundProperty, "SuccessText");
            actions.Children.Add(download);
        }

        var orderAndChoose = Row(order, choose);
        // Docked right and added before actions, so actions fills the remaining left side of the
        // toolbar.
        DockPanel.SetDock(orderAndChoose, Dock.Right);
        toolbar.Children.Add(orderAndChoose);
        toolbar.Children.Add(actions);
        if (importing > 0)
            HomeHeader.Children.Add(ImportProgress());
        HomeHeader.Children.Add(toolbar);
        foreach (var task in tasks)
            Body.Children.Add(TaskRow(task, false));
    }
}
