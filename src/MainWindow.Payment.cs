/*
 * Builds the plan-pricing page and the purchase sheet around it, plus shared helpers for notices,
 * modals, autosave and task errors. Prices come from a cached JSON file or the API through
 * LoadPrices, which re-renders the price page whenever loading starts or ends, and PricePage lays
 * them out as a grid with one button per payment method. A purchase in progress lives in shared
 * fields (purchaseGeneration, purchaseLease, the QR and browser state, purchaseSheet), and
 * FillPurchaseSheet rebuilds the sheet from those fields after each change. Async work captures
 * the generation when it starts and drops its results once ClosePurchase has incremented it, so a
 * closed purchase cannot redraw the sheet.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using SysMath = System.Math;

namespace Brivizo;

public partial class MainWindow
{
    /// <summary>
    /// The cache lives under root; LoadPrices writes it and CachedPrices reads it back.
    /// </summary>
    private string PriceCachePath => Path.Combine(root, "price-catalog.json");

    /// <summary>
    /// Rebuilds both notice panels from scratch, so it must be called again after notice,
    /// noticeKind, page or the modal changes.
    /// </summary>
    private void UpdateNotices()
    {
        foreach(var panel in new[]{pageNotices,modalNotices})
        {
            // modalNotices is null until PrepareModal has run at least once.
            if(panel==null) continue;
            panel.Children.Clear();
            // The page panel is left empty on the home page, while the modal panel still shows the
            // notice there.
            if(panel==pageNotices && page=="home") continue;
            if(notice==null) continue;
            var stack=new DockPanel();
            // Closing clears the shared notice and redraws, so the banner disappears from both
            // panels at once.
            var close=IconButton("关闭","close",()=>{notice=null;UpdateNotices();});
            DockPanel.SetDock(close,Dock.Right);stack.Children.Add(close);
            var text=Text(notice,13,false);
            // Success and Error map to their own theme keys; any other kind falls back to the
            // plain text colour, and the background below follows the same mapping.
            text.SetResourceReference(TextBlock.ForegroundProperty,noticeKind==NoticeKind.Success?"SuccessText":noticeKind==NoticeKind.Error?"Danger":"TextColor");
            stack.Children.Add(text);
            var banner=new Border{Child=stack,CornerRadius=new CornerRadius(8),Padding=new Thickness(14,9,10,9),Margin=new Thickness(0,0,0,12)};
            banner.SetResourceReference(Border.BackgroundProperty,noticeKind==NoticeKind.Success?"SuccessTint":noticeKind==NoticeKind.Error?"DangerTint":"Tint");
            panel.Children.Add(banner);
        }
    }

    private void TaskError(ImageTask task,string message,Library owner)
    {
        // An uncertain task that already carries an error keeps that first message and is not
        // saved again.
        if(task.State==TaskState.Uncertain&&task.Error!=null){RefreshFooter();return;}
        task.Error=message;
        // A failed save is reported, but the footer is still refreshed with the new error.
        try{owner.Save();}catch(Exception error){Error(error);}
        RefreshFooter();
    }

    private void PrepareModal(double width=520)
    {
        Modal.Width=width;
        ModalBody.Children.Clear();
        // A fresh notice panel is made for every modal so that UpdateNotices writes into the modal
        // currently shown rather than an old one.
        modalNotices=new StackPanel();
        ModalBody.Children.Add(modalNotices);
        UpdateNotices();
    }

    private void SetAutosave(bool enabled)
    {
        // Guards against re-entry while the folder dialog is open or the save is running.
        if(choosingAutosave)return;
        // Every return path after this point passes through the finally block, which ends the
        // operation.
        var operation=Operation();if(operation==null)return;
        // The old values are kept so a failed save can put the preferences back exactly as they
        // were.
        var owner=library;var oldEnabled=owner.Preferences.Autosave;var oldDirectory=owner.Preferences.Output;
        var retroactive=new List<ImageTask>();
        choosingAutosave=true;
        try
        {
            if(enabled)
            {
                var choose=new OpenFolderDialog{Title=L.T("选择自动保存目录")};
                // A cancelled dialog changes nothing; Render redraws so the control shows the
                // unchanged setting.
                if(choose.ShowDialog(this)!=true){Render();return;}
                owner.Preferences.Output=choose.FolderName;
                // Completed tasks that were never saved and have no eligibility yet are marked
                // false, and the list remembers which ones were touched.
                retroactive=owner.Tasks.Where(task=>task.State==TaskState.Complete&&task.Saved==null&&task.AutosaveEligible==null).ToList();
                foreach(var task in retroactive)task.AutosaveEligible=false;
            }
            owner.Preferences.Autosave=enabled;
            try{owner.Save();Render();}
            catch
            {
                // Rolls back preferences and task flags so memory matches the last saved state,
                // then rethrows to the outer handler that reports and redraws.
                owner.Preferences.Autosave=oldEnabled;owner.Preferences.Output=oldDirectory;
                foreach(var task in retroactive)task.AutosaveEligible=null;
                throw;
            }
        }
        catch(Exception error){Error(error);Render();}
        finally{choosingAutosave=false;sessionGate.EndOperation(operation.Value);}
    }

    private void PricePage()
    {
        // Without a catalog the page shows only a status line, plus a retry button when no load is
        // running.
        if(priceCatalog==null)
        {
            Body.Children.Add(Text(priceLoading?"正在获取实时价格…":"暂时无法获取套餐价格",14,false));
            if(!priceLoading)Body.Children.Add(Button("重新获取价格",()=>_=LoadPrices(true),false,"retry"));
            return;
        }

        var table=new Grid();
        // One label column at 1.35 stars and four plan columns at one star each; the highlight
        // below sits behind grid column 2.
        foreach(var ratio in new[]{1.35,1,1,1,1})table.ColumnDefinitions.Add(new(){Width=new GridLength(ratio,GridUnitType.Star)});
        var highlight=new Border{CornerRadius=new(12),Margin=new(2,4,2,0)};
        // Added before any row cell, so it is drawn beneath them; its row span is set once every
        // row exists.
        highlight.SetResourceReference(Border.BackgroundProperty,"PlanHighlight");Grid.SetColumn(highlight,2);table.Children.Add(highlight);
        void AddRow(double height,List<UIElement> cells,bool divider)
        {
            // Each call appends one row at the next index, so rows appear in call order.
            var row=table.RowDefinitions.Count;
            table.RowDefinitions.Add(new(){Height=GridLength.Auto,MinHeight=height});
            for(var column=0;column<cells.Count;column++)
            {Grid.SetColumn(cells[column],column);Grid.SetRow(cells[column],row);table.Children.Add(cells[column]);}
            if(divider)
            {
                var line=new Border{Height=1,VerticalAlignment=VerticalAlignment.Bottom};
                line.SetResourceReference(Border.BackgroundProperty,"Tint");
                // The divider spans every column and sits at the bottom edge of its row.
                Grid.SetRow(line,row);Grid.SetColumnSpan(line,table.ColumnDefinitions.Count);table.Children.Add(line);
            }
        }

        var header=new List<UIElement>{Caption("套餐权益","MutedText")};
        foreach(var column in priceCatalog.Columns)
        {
            // A column without a matching plan is shown as free instead of with a price.
            var plan=priceCatalog.Plans.FirstOrDefault(item=>item.Goods==column.Goods);
            var panel=new StackPanel{HorizontalAlignment=HorizontalAlignment.Stretch};
            var title=CellText(PlanTitle(column.Goods),true);title.FontWeight=FontWeights.SemiBold;
            var price=CellText(plan==null?"免费":"¥"+plan.Cny.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture),true);
            price.FontSize=plan==null?16:26;price.FontWeight=FontWeights.SemiBold;price.Margin=new(0,7,0,7);
            var duration=CellText(column.Duration,true);duration.SetResourceReference(TextBlock.ForegroundProperty,"MutedText");
            panel.Children.Add(title);panel.Children.Add(price);panel.Children.Add(duration);
            header.Add(panel);
        }
        AddRow(108,header,true);

        var labels=new[]{"时间","每月放大数量","放大速度","服务器","最大上传大小","最高放大倍数","本机离线放大","同时放大多张图片","批量放大"};
        // Label 0 is skipped because the header already shows each column's duration; each
        // column's Cells must hold at least as many entries as labels, aligned by index.
        for(var rowIndex=1;rowIndex<labels.Length;rowIndex++)
        {
            var label=CellText(labels[rowIndex],false);label.FontSize=12;label.SetResourceReference(TextBlock.ForegroundProperty,"MutedText");
            var cells=new List<UIElement>{label};
            foreach(var column in priceCatalog.Columns)
            {
                var cell=column.Cells[rowIndex];
                // The free column is always shown as unsupported in row 6, whatever the catalog
                // says.
                var supported=rowIndex==6&&column.Goods=="free"?false:cell.Supported;
                // A cell with a Supported value becomes a tick or cross icon with an accessible
                // name; otherwise its text is shown, or a dash when it has none.
                if(supported!=null)
                {
                    var icon=new VectorIcon(supported.Value?"check":"close",16){HorizontalAlignment=HorizontalAlignment.Center};
                    icon.SetResourceReference(VectorIcon.ForegroundProperty,supported.Value?"StatusYes":"StatusNo");
                    AutomationProperties.SetName(icon,L.T(supported.Value?"支持":"不支持"));cells.Add(icon);
                }
                else cells.Add(CellText(cell.Text??"—",true));
            }
            AddRow(48,cells,true);
        }

        var purchases=new List<UIElement>{Caption("购买套餐","MutedText")};
        foreach(var selected in priceCatalog.Columns)
        {
            var actions=new StackPanel();
            // The free column gets an empty stack, keeping the row aligned.
            if(selected.Goods!="free")
            {
                var methods=PaymentMethodsFor(Localization.Current);
                for(var index=0;index<methods.Length;index++)
                {
                    var method=methods[index];var button=PaymentButton(method,()=>BeginPurchase(selected.Goods,method));
                    button.Margin=new Thickness(0,0,0,8);actions.Children.Add(button);
                }
            }
            // Drops the bottom margin of the last button so the stack has no trailing gap.
            if(actions.Children.Count>0)((FrameworkElement)actions.Children[^1]).Margin=new Thickness(0);
            purchases.Add(actions);
        }

        var methodCount=PaymentMethodsFor(Localization.Current).Length;
        // Row height fits the buttons: four methods give 4*32+3*8+16 = 168, the floor, while five
        // give 160+32+16 = 208.
        AddRow(SysMath.Max(168,methodCount*32+(methodCount-1)*8+16),purchases,false);
        Grid.SetRowSpan(highlight,table.RowDefinitions.Count);
        Body.Children.Add(table);
        // Re-rendering the page while a purchase is still active rebuilds the sheet and shows the
        // overlay again.
        if(purchaseLease!=null&&purchaseSheet!=null){FillPurchaseSheet();Overlay.Visibility=Visibility.Visible;}
    }

    /// <summary>
    /// Returns null when the file is missing or cannot be read or parsed; other exceptions still
    /// reach the caller.
    /// </summary>
    private PriceCatalog CachedPrices()
    {
        if(!File.Exists(PriceCachePath))return null;
        try
        {
            using var document=JsonDocument.Parse(File.ReadAllText(PriceCachePath));
            return PriceCatalog.Parse(document.RootElement,null);
        }
        catch(Exception error)when(error is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            return null;
        }
    }

    private async Task LoadPrices(bool force=false)
    {
        // Only one load runs at a time; a second call while one is running returns at once.
        if(priceLoading)return;
        // The cached copy is loaded first so the page has something to show while the network
        // request runs.
        if(priceCatalog is null)priceCatalog=CachedPrices();
        // Without force, a cache written less than one day ago is used as is and no request is
        // made.
        if(!force&&priceCatalog!=null&&File.Exists(PriceCachePath)&&DateTime.UtcNow-File.GetLastWriteTimeUtc(PriceCachePath)<TimeSpan.FromDays(1))
        {
            if(page=="price")Render();
            return;
        }
        priceLoading=true;
        // Renders now so the price page shows its loading text.
        if(page=="price")Render();
        try
        {
            var json=await api.PriceCatalogJSON();
            using var document=JsonDocument.Parse(json);
            priceCatalog=PriceCatalog.Parse(document.RootElement,null);
            try
            {
                // Writing a temporary file and then moving it over the cache means a reader never
                // sees a half-written cache; a failed write is ignored because the catalog is
                // already in memory.
                File.WriteAllText(PriceCachePath+".tmp",json);
                File.Move(PriceCachePath+".tmp",PriceCachePath,true);
            }
            catch(Exception error)when(error is IOException or UnauthorizedAccessException){}
        }
        catch(Exception error)
        {
            // A failed fetch is reported only when there is no catalog at all, so older cached
            // prices stay on screen without an error.
            if(priceCatalog==null)Error(error);
        }
        finally
        {
            priceLoading=false;
            if(page=="price")Render();
        }
    }

    /// <summary>
    /// The order here is the button order, so each language lists its preferred method first.
    /// </summary>
    private static PaymentMethod[] PaymentMethodsFor(string language) => language switch
    {
        "zh"=>[PaymentMethod.Wechat,PaymentMethod.Alipay,PaymentMethod.Stripe,PaymentMethod.Payssion],
        "ru"=>[PaymentMethod.Yoomoney,PaymentMethod.Stripe,PaymentMethod.Wechat,PaymentMethod.Alipay,PaymentMethod.Payssion],
        _=>[PaymentMethod.Stripe,PaymentMethod.Wechat,PaymentMethod.Alipay,PaymentMethod.Payssion]
    };
    private static string MethodTitle(PaymentMethod method)=>method switch
    {
        PaymentMethod.Wechat=>L.T("微信"),PaymentMethod.Alipay=>L.T("支付宝"),PaymentMethod.Stripe=>"Stripe",
        PaymentMethod.Yoomoney=>Localization.Current=="ru"?"ЮMoney":"YooMoney",_=>L.T("更多")
    };
    private static UIElement PaymentIcon(PaymentMethod method)
    {
        if(method is PaymentMethod.Wechat or PaymentMethod.Alipay or PaymentMethod.Stripe)
        {
            var name=method==PaymentMethod.Wechat?"wechat":method==PaymentMethod.Alipay?"alipay":"stripe";
            // The bitmap is used as an opacity mask, so the icon is painted in the theme's text
            // colour.
            var mask=new Border{Width=20,Height=20,OpacityMask=new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/payments/"+name+".png")))
            {Stretch=Stretch.Uniform}};
            mask.SetResourceReference(Border.BackgroundProperty,"TextColor");return mask;
        }
        if(method==PaymentMethod.Yoomoney)return new TextBlock{Text="Ю",Width=20,TextAlignment=TextAlignment.Center,FontSize=16,FontWeight=FontWeights.SemiBold};
        // Methods without their own icon get a generic card icon.
        return new VectorIcon("card",20);
    }
    private static Button PaymentButton(PaymentMethod method,Action purchase)
    {
        var button=Button(MethodTitle(method),purchase,false);button.Background=Brushes.Transparent;
        button.Height=button.MinHeight=32;button.Padding=new(8,4,8,4);
        var stack=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center};
        // The content is replaced with an icon and title stack, centred in the button.
        stack.Children.Add(PaymentIcon(method));stack.Children.Add(new TextBlock{Text=MethodTitle(method),VerticalAlignment=VerticalAlignment.Center,Margin=new(8,0,0,0)});
        button.Content=stack;return button;
    }

    private void FillPurchaseSheet()
    {
        // Indeterminate bar shared by the waiting states below.
        void Spinner()
        {
            var spinner=new ProgressBar{IsIndeterminate=true,Height=4,Width=160,HorizontalAlignment=HorizontalAlignment.Center,Margin=new(0,16,0,16)};
            spinner.SetResourceReference(Control.ForegroundProperty,"Accent");
            purchaseSheet.Children.Add(spinner);
        }
        // Returns when no purchase sheet exists, so callbacks may call this at any time.
        if(purchaseSheet==null)return;
        purchaseSheet.Children.Clear();
        var header=new Grid{Margin=new(0,0,0,16)};
        // The fixed end columns balance the close button so the title remains centered
        header.ColumnDefinitions.Add(new(){Width=new GridLength(28)});
        header.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});
        header.ColumnDefinitions.Add(new(){Width=new GridLength(28)});
        var titleText=Text(paymentHelp?"无法支付":purchaseTitle,17,true);
        titleText.TextAlignment=TextAlignment.Center;Grid.SetColumn(titleText,1);header.Children.Add(titleText);
        var close=IconButton("关闭","close",CloseOverlay);Grid.SetColumn(close,2);header.Children.Add(close);
        purchaseSheet.Children.Add(header);
        // Help view takes priority over every other state and offers a way back to the payment
        // view.
        if(paymentHelp)
        {
            if(Localization.Current=="zh")Note("你可以添加客服微信 support_helper 让客服姐姐帮助你哦 :-)","MutedText");
            else
            {
                Note("如需帮助，请发送邮件至 support@upscaler.example","MutedText");
                purchaseSheet.Children.Add(Link("发送邮件",()=>Process.Start(new ProcessStartInfo("mailto:support@upscaler.example"){
                    UseShellExecute=true})));
            }
            purchaseSheet.Children.Add(Button("返回支付",()=>{paymentHelp=false;FillPurchaseSheet();},false));
            return;
        }
        // The remaining states are checked in order: error, QR code, browser opened, browser
        // abandoned, then still opening.
        if(purchaseError!=null)Note(purchaseError,"Danger");
        else if(paymentQR is { } purchaseQR)
        {
            // Expiry is checked only when the sheet is drawn.
            if(purchaseQR.Expires<=DateTimeOffset.Now)Note("二维码已过期，请关闭后重新获取。","Danger");
            else if(qrImage!=null)
                purchaseSheet.Children.Add(new Image{Source=qrImage,Height=220,Stretch=Stretch.Uniform});
            else
            {
                Spinner();Note("正在加载二维码…","MutedText");
                // Disabled while a download is running, since LoadQRImage would return at once
                // anyway.
                var refresh=Button("重新加载二维码",()=>LoadQRImage(purchaseQR,purchaseGeneration),false);refresh.IsEnabled=!qrLoading;
                purchaseSheet.Children.Add(refresh);
            }
            Note(WebCopy.Get(purchaseMethod==PaymentMethod.Wechat?"pay_wechat_mobile":"alipay_scan"),"MutedText");
        }
        else if(paymentOpened)
        {
            Spinner();
            Note("支付网页已在大窗口中打开，完成支付后点击下方按钮。","MutedText");
        }
        else if(paymentAbandoned)
            Note("支付网页已关闭，支付结果请以账户记录为准。","MutedText");
        else
        {
            Spinner();
            Note("正在打开支付页面…","MutedText");
        }
        // Every non-help state ends with the confirm button and the help link.
        var done=Button("已支付，刷新套餐",VerifyPurchaseReturn,true);done.Margin=new Thickness(0,20,0,8);purchaseSheet.Children.Add(done);
        purchaseSheet.Children.Add(Link("无法支付",()=>{paymentHelp=true;FillPurchaseSheet();}));
    }

    private async Task OpenPaymentWindow(Uri entry,int epoch)
    {
        // The browser and window are stored in shared fields so that ClosePurchase can close them.
        var browser=new PaymentBrowser();paymentBrowser=browser;
        var progress=new ProgressBar{IsIndeterminate=true,Height=3};progress.SetResourceReference(Control.ForegroundProperty,"Accent");
        var browserPanel=new DockPanel();DockPanel.SetDock(progress,Dock.Top);browserPanel.Children.Add(progress);browserPanel.Children.Add(browser.View);
        var window=new Window{Owner=this,Title=purchaseTitle,Width=1050,Height=760,MinWidth=900,MinHeight=600,
            WindowStartupLocation=WindowStartupLocation.CenterOwner,Content=browserPanel};
        window.SetResourceReference(Control.BackgroundProperty,"PageBackground");
        paymentWindow=window;
        browser.LoadingChanged+=loading=>progress.Visibility=loading?Visibility.Visible:Visibility.Collapsed;
        // Closing the window always disposes its browser, but the purchase state changes only when
        // this purchase is still current.
        window.Closed+=(_,_)=>
        {
            browser.Dispose();
            if(purchaseGeneration!=epoch||purchaseLease==null)return;
            paymentWindow=null;paymentBrowser=null;
            paymentOpened=false;paymentAbandoned=true;
            FillPurchaseSheet();
        };
        window.Show();
        var opened=await browser.Open(entry,api.BrowserCookies(),VerifyPurchaseReturn,error=>
        {
            if(purchaseGeneration!=epoch||purchaseLease==null)return;
            purchaseError=error.Message;ShowNotice(error.Message,NoticeKind.Error);FillPurchaseSheet();
        },false);
        // When opening fails, closing the window runs the Closed handler, which marks the payment
        // abandoned.
        if(!opened&&purchaseGeneration==epoch&&paymentWindow==window)window.Close();
        if(purchaseGeneration==epoch&&purchaseLease!=null)
        {
            // A window the user closed while it loaded counts as abandoned, not opened.
            paymentOpened=opened&&!paymentAbandoned;
            FillPurchaseSheet();
        }
    }

    private async Task LoadQRImage(PaymentQRCode qr,int epoch,CancellationToken cancellation=default)
    {
        // The flag is set and the sheet redrawn before the download, so the reload button appears
        // disabled.
        if(qrLoading)return;qrLoading=true;FillPurchaseSheet();
        // A unique temporary name keeps concurrent or repeated downloads apart.
        var file=Path.Combine(Path.GetTempPath(),Guid.NewGuid()+".png");
        try
        {
            await api.Download(qr.ImageUrl.ToString(),file,cancellation);
            // A result arriving after the purchase changed, was closed or the code expired is
            // discarded.
            if(purchaseGeneration!=epoch||purchaseLease==null||qr.Expires<=DateTimeOffset.Now)return;
            // OnLoad reads the whole file during EndInit, so the finally block can delete it;
            // Freeze makes the bitmap immutable.
            var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.UriSource=new Uri(file);image.EndInit();
            image.Freeze();qrImage=image;
        }
        catch(Exception error)
        {
            // Errors are reported only for the current purchase and not after cancellation.
            if(purchaseGeneration==epoch&&purchaseLease!=null&&!cancellation.IsCancellationRequested)
                ShowNotice(error.Message,NoticeKind.Error);
        }
        finally
        {
            if(File.Exists(file))File.Delete(file);
            // Only the current generation resets the flag; ClosePurchase has already reset it for
            // older ones.
            if(purchaseGeneration==epoch){qrLoading=false;FillPurchaseSheet();}
        }
    }

    private void VerifyPurchaseReturn()
    {
        // Does nothing when no purchase is active, so a repeated callback is harmless.
        if(purchaseLease==null)return;
        ClosePurchase();
        Overlay.Visibility=Visibility.Collapsed;
        // Switches to the account page and calls Sync.
        page="account";Render();Sync();
    }

    private void ClosePurchase()
    {
        // Incrementing the generation first makes any callback still pending see a mismatch and do
        // nothing.
        purchaseGeneration++;var work=purchaseWork;work?.Cancel();purchaseWork=null;
        expiration?.Cancel();expiration?.Dispose();expiration=null;
        paymentWindow?.Close();paymentWindow=null;paymentBrowser?.Dispose();paymentBrowser=null;
        // The overlay is hidden only while the sheet is still in the modal body.
        if(purchaseSheet!=null&&ModalBody.Children.Contains(purchaseSheet))Overlay.Visibility=Visibility.Collapsed;
        purchaseSheet=null;paymentQR=null;qrImage=null;qrLoading=false;purchaseError=null;paymentOpened=paymentAbandoned=paymentHelp=false;
        // The lease is ended here only when no purchase work exists; with work present it is
        // cancelled but the lease is not ended here.
        if(work==null&&purchaseLease is{} lease)sessionGate.EndOperation(lease);
        purchaseLease=null;
    }
}
