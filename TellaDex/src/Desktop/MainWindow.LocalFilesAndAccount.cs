/*
 * Builds the WPF content for the local file-transfer page and the account area, and keeps the
 * saved login options in sync. Each page builder reads window fields such as _localFiles,
 * _localAdapters, _localPeers, _localItems and _localBusy and returns a fresh element tree. Event
 * handlers change those fields or start async operations, then call RenderPage to rebuild the
 * page. Login preferences are loaded into _loginPreferences through a store created on first use,
 * changed by the option switches, sign-in and sign-out, and saved after each change. The
 * render-mode fixture methods fill the same fields with fixed sample data and throw unless
 * _renderMode is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Xml;

namespace TellaDex.Desktop
{
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Assembles the transfer page as three cards: the receive switch with adapter choice,
        /// nearby peers, and transfer history. Any pending _localError is shown above them.
        /// </summary>
        private UIElement BuildLocalFilesPage()
        {
            var page=WorkspacePage(Localization.UiText.T("文件传输"),Localization.UiText.T("在同一 Wi-Fi 或有线网络中直接收发文件，无需连接 VPN 或加入虚拟局域网。"));
            if(_localError!=null){var error=Text(Localization.UiText.Message(_localError),14,ErrorInk);error.Margin=new Thickness(0,0,0,14);page.Children.Add(error);}
            // The null-conditional comparison makes a missing _localFiles count as off. In render
            // mode, _localRenderActive can also mark the page as on.
            bool enabled=_localFiles?.Active==true||(_renderMode&&_localRenderActive);
            var main=new StackPanel();
            var row=new DockPanel();
            // While the service is off, the switch can only be clicked when at least one adapter
            // was found. With zero adapters and the service off, it stays disabled. It is always
            // disabled while _localBusy.
            var toggle=new CheckBox{IsChecked=enabled,Foreground=Ink,Width=60,VerticalAlignment=VerticalAlignment.Center,IsEnabled=!_localBusy&&(enabled||_localAdapters.Length!=0)};
            AutomationProperties.SetName(toggle,Localization.UiText.T("允许被发现和接收文件"));
            toggle.Click+=async(_,_)=>await ToggleLocalFilesAsync();
            DockPanel.SetDock(toggle,Dock.Right);row.Children.Add(toggle);
            // _localFiles.Adapter is only read outside render mode. There, enabled can only be
            // true if _localFiles was non-null and Active, so it is never dereferenced when null.
            string subtitle=enabled?(_renderMode?"Wi-Fi · 192.0.2.12":_localFiles.Adapter.Name+" · "+_localFiles.Adapter.Address):Localization.UiText.T("开启后，附近设备才能发现你。");
            row.Children.Add(SectionTitle(Localization.UiText.T("允许被发现和接收文件"),subtitle,"monitor"));main.Children.Add(row);
            if(!enabled)
            {
                if(_localAdapters.Length==0){var note=Text(Localization.UiText.T("未发现专用网络，请连接 Wi-Fi 或有线网络，并将可信网络设为专用。"),13,Muted);note.Margin=new Thickness(0,12,0,0);main.Children.Add(note);}
                else
                {
                    // Each choice value joins adapter Id and Address with a slash, so one adapter
                    // with two addresses gives two entries. A selection writes _localAdapter
                    // directly without re-rendering.
                    var choices=_localAdapters.Select(a=>new Choice(a.Id+"/"+a.Address,a.Name+" · "+a.Address)).ToArray();var picker=ChoiceBox(choices,_localAdapter,true);picker.Margin=new Thickness(0,12,0,8);picker.IsEnabled=!_localBusy;picker.SelectionChanged+=(_,_)=>{if(picker.SelectedItem is Choice choice)_localAdapter=choice.Value;};main.Children.Add(picker);
                }
            }
            if(_localBusy) main.Children.Add(Text(Localization.UiText.T("正在处理，请稍候…"),14,Muted));
            // Refreshing adapters is offered only while receiving is off. It is disabled during
            // another busy operation or a refresh already in progress.
            if(!enabled) ActionButton(main,Localization.UiText.T("刷新网卡"),async()=>await RefreshLocalAdaptersAsync(),!_localBusy&&!_refreshingLocal);
            main.Children.Add(WorkspaceDetails(Localization.UiText.T("收发设置说明"),Text(Localization.UiText.T("开启时需要 Windows 授权。每次接收由你确认并选择位置；关闭收发或切换网络会中止传输。"),13,Muted)));
            page.Children.Add(WorkspaceCard(main));
            // The peer count is appended to the translated title, e.g. three peers gives the title
            // followed by 3.
            var peersSection=SectionTitle(Localization.UiText.T("附近设备  ·  ")+_localPeers.Length,Localization.UiText.T("选择一台设备，发送文件给对方。"),"globe");
            if(_localPeers.Length==0)peersSection.Children.Add(Text(enabled?Localization.UiText.T("正在寻找设备。请让对方连接同一网络，并在 TellaDex 的文件传输页开启接收。"):Localization.UiText.T("开启文件收发后，显示同一网络中的 TellaDex 设备。"),14,Muted));
            foreach(var peer in _localPeers)
            {
                var card=new Grid{Margin=new Thickness(0,14,0,4)};card.ColumnDefinitions.Add(new ColumnDefinition());card.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
                var identity=new StackPanel();identity.Children.Add(Text(peer.Name,17,Ink));identity.Children.Add(Text(peer.Address+Localization.UiText.T(" · 同一局域网"),13,Muted));identity.Children.Add(Text(Localization.UiText.T("设备核对码：")+peer.VerificationCode,13,Muted));card.Children.Add(identity);
                // Each button captures its own loop variable peer, since a C# foreach gives every
                // iteration a fresh variable. Sending needs the service on and not busy.
                var send=Button(Localization.UiText.T("发送文件"),()=>SendLocalFile(peer));send.IsEnabled=enabled&&!_localBusy;send.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(send,1);card.Children.Add(send);peersSection.Children.Add(card);
            }
            page.Children.Add(WorkspaceCard(peersSection));
            var transfers=SectionTitle(Localization.UiText.T("传输记录"),Localization.UiText.T("接收请求优先显示。开始前请与对方核对设备码。"),"download");
            if(_localItems.Length==0){var empty=Text(Localization.UiText.T("还没有传输文件。选择上方的设备开始发送。"),14,Muted);empty.Margin=new Thickness(0,22,0,12);transfers.Children.Add(empty);}
            // The live transfer list may be null when no local service exists. The stored items
            // are passed alongside it.
            AddTransferRows(transfers,_localFiles?.Transfers,_localItems,true);
            transfers.Children.Add(WorkspaceDetails(Localization.UiText.T("中断后如何续传"),Text(Localization.UiText.T("重试或重新发送同一文件，接收方选择原保存位置即可校验续传。临时数据保留 7 天；校验不一致会从头发送。"),13,Muted)));
            page.Children.Add(WorkspaceCard(transfers));
            return WorkspaceScroll(page);
        }
        /// <summary>
        /// Render-only sample state: one adapter, one peer and one pending incoming item. It throws
        /// outside render mode.
        /// </summary>
        internal void SetLocalFilesRenderFixture()
        {
            if(!_renderMode) throw new InvalidOperationException();
            _localRenderActive=true;
            _localAdapters=new[]{new Contracts.LanAdapter("fixture","Wi-Fi","192.0.2.12",24,"fixture")};
            _localPeers=new[]{new Platform.LocalFilePeer("fixture-peer","附近测试机","192.0.2.20","12345678")};
            // Size 24L*1024L*1024L is 25,165,824 bytes. The item uses Guid.Empty as its id and
            // starts in the Pending phase.
            _localItems=new[]{new Platform.MeshFileItem(Guid.Empty,"附近测试机","照片.zip",24L*1024L*1024L,true,Platform.FilePhase.Pending,0,"","12345678",0,false)};
        }
        /// <summary>
        /// The store is built from PreferenceStore() on first access and cached in _loginStore for
        /// later calls.
        /// </summary>
        private Platform.LoginPreferencesStore LoginStore=>_loginStore??(_loginStore=new Platform.LoginPreferencesStore(PreferenceStore()));
        /// <summary>
        /// Any load failure, including cancellation through _lifetime, falls back to default
        /// preferences and leaves _emailDraft unchanged.
        /// </summary>
        private async Task LoadLoginPreferencesAsync()
        {
            try
            {
                _loginPreferences=await LoginStore.LoadAsync(_lifetime.Token);
                _emailDraft=_loginPreferences.Email;
            }
            catch
            {
                _loginPreferences=new Platform.LoginPreferences();
            }
        }
        private void FillRememberedPassword(TextBox email,PasswordBox password)
        {
            if(_loginPreferences.RememberPassword&&string.Equals(email.Text.Trim(),_loginPreferences.Email,StringComparison.OrdinalIgnoreCase))password.Password=_loginPreferences.Password;
            // Once the typed email stops matching the saved one, the password box is cleared. A
            // remembered password therefore never stays next to a different email.
            email.TextChanged+=(_,_)=>{if(!string.Equals(email.Text.Trim(),_loginPreferences.Email,StringComparison.OrdinalIgnoreCase))password.Clear();};
        }
        private UIElement LoginOptions()
        {
            // Chinese UI lays the two switches side by side; other languages stack them in one
            // column.
            var panel=new UniformGrid{Columns=Localization.UiText.Language=="zh"?2:1,Margin=new Thickness(0,10,0,10)};
            // Runs twice: true builds the remember-password switch and false the auto-login
            // switch. Each click handler captures its own remember value.
            foreach(bool remember in new[]{true,false})
            {
                var box=new CheckBox{Content=Text(Localization.UiText.T(remember?"记住密码":"自动登录"),13),Style=SwitchStyle(),IsChecked=remember?_loginPreferences.RememberPassword:_loginPreferences.AutoLogin,Foreground=Ink,FontSize=13,Margin=new Thickness(0,4,14,4),IsEnabled=!Busy};
                AutomationProperties.SetName(box,Localization.UiText.T(remember?"记住密码":"自动登录"));
                box.Click+=async(_,_)=>
                {
                    // Turning remembering off also wipes the stored password in memory before it
                    // is saved.
                    if(remember){_loginPreferences.RememberPassword=box.IsChecked.GetValueOrDefault();if(!_loginPreferences.RememberPassword)_loginPreferences.Password="";}
                    else _loginPreferences.AutoLogin=box.IsChecked.GetValueOrDefault();
                    // Render mode changes only the in-memory options and never writes them.
                    if(_renderMode)return;
                    try{await LoginStore.SaveAsync(_loginPreferences,_lifetime.Token);}
                    catch{_error=Localization.UiText.T("登录选项保存失败，请重试。");RenderPage();}
                };
                panel.Children.Add(box);
            }
            return panel;
        }
        /// <summary>
        /// Calls the backend operation account.login. Only on success are the email and password
        /// recorded, with the password left empty unless remembering is on.
        /// </summary>
        private async Task<bool> SignInAccountAsync(string email,string password)
        {
            bool success=await OperateAsync("account.login",new{email,password},false,true);
            if(success)
            {
                _loginPreferences.Email=email;
                _loginPreferences.Password=_loginPreferences.RememberPassword?password:"";
                try{await LoginStore.SaveAsync(_loginPreferences,_lifetime.Token);}
                catch{_error=Localization.UiText.T("已登录，但登录选项未能保存。");RenderPage();}
            }
            return success;
        }
        /// <summary>
        /// async void, so it is fire-and-forget from its caller. It stops early if logout fails.
        /// </summary>
        private async void SignOutAccount()
        {
            if(!await OperateAsync("account.logout",null,false,true))return;
            // Clearing AutoLogin after a successful logout keeps the saved options from requesting
            // automatic sign-in.
            _loginPreferences.AutoLogin=false;
            try{await LoginStore.SaveAsync(_loginPreferences,_lifetime.Token);}catch{_error=Localization.UiText.T("登录选项保存失败，请重试。");}
            // A save error only sets _error here; it becomes visible through this re-render, which
            // is skipped once exit was requested.
            if(!_exitRequested)RenderPage();
        }
        private void OpenAccountShop(Platform.ShopOffer offer)
        {
            if(_renderMode)
                return;
            // The offer Id is URI-escaped before being placed in the query string.
            string url="https://vendor.example/account.html#/app/plans?plan="+Uri.EscapeDataString(offer.Id);
            try
            {
                // UseShellExecute hands the URL to the system's default handler.
                Process.Start(new ProcessStartInfo(url){UseShellExecute=true});
            }
            catch
            {
                _error=Localization.UiText.T("无法打开官网，请稍后重试。");
                RenderPage();
            }
        }
        private async Task RefreshShopAsync()
        {
            // Skips in render mode, while a load is running, or when no account is signed in.
            if(_renderMode||_shopLoading||_snapshot.Account==null)
                return;
            _shopLoading=true;
            _shopFailed=false;
            // The next refresh time is set before the request, so a failed attempt also waits a
            // minute.
            _nextShopRefresh=DateTimeOffset.UtcNow.AddMinutes(1);
            // Re-renders right away so the account page can show the loading state.
            if(_page=="account")RenderPage();
            try
            {
                // The API client is disposed when the try block ends, after the icons have been
                // fetched against its base address.
                using var api=new Platform.AccountApi(new Uri("https://vendor.example/"),null,false);
                _shopCatalog=await api.GetShopCatalogAsync(_lifetime.Token);
                await LoadShopIconsAsync(_shopCatalog,api.BaseAddress);
            }
            catch
            {
                _shopCatalog=null;
                _shopFailed=true;
            }
            finally
            {
                _shopLoading=false;
                // Resets the loading flag and redraws only if the account page is still shown and
                // no exit is pending.
                if(!_exitRequested&&_page=="account")RenderPage();
            }
        }
        /// <summary>
        /// Render-only. It loads each offer's plan-&lt;id&gt;-icon.svg from an asset folder under
        /// the current directory; missing files are skipped. A null catalog just clears the shop.
        /// </summary>
        internal void SetRenderShop(Platform.ShopCatalog catalog)
        {
            if(!_renderMode)throw new InvalidOperationException();
            _shopCatalog=catalog;
            _shopFailed=false;
            if(catalog!=null)
            {
                foreach(var offer in catalog.Offers)
                {
                    string file=Path.Combine(Environment.CurrentDirectory,"src/telladex/site/assets","plan-"+offer.Id+"-icon.svg");
                    if(File.Exists(file))
                    {
                        // The reader prohibits DTDs, resolves nothing external and caps the
                        // document at 200,000 characters.
                        using var reader=XmlReader.Create(file,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=200000});
                        _shopIcons[offer.Id]=SvgRenderer.Parse(reader);
                    }
                }
            }
        }
        private UIElement BuildAccountWelcome()
        {
            var panel=new StackPanel();
            panel.Children.Add(new Image{Source=SvgRenderer.Load("brand/boat.svg"),Height=130,Width=150,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new Thickness(0,2,0,20)});
            panel.Children.Add(Text(Localization.UiText.T("准备好，向远方启航"),25,null,FontWeights.SemiBold));
            var intro=Text(Localization.UiText.T("一个账户，连接你的每一段旅程。"),14,Muted);intro.Margin=new Thickness(0,12,0,24);
            panel.Children.Add(intro);
            // Each title and detail pair is translated when the card is built.
            foreach((string title,string detail) in new[]{("套餐与用量","查看套餐额度，掌握每一份流量。"),("设备与航线","登录后同步可用航线与账户设备。"),("续费与充值","按需选购套餐，补充连接流量。")})
            {
                var item=new StackPanel{Margin=new Thickness(0,0,0,20)};
                item.Children.Add(Text(Localization.UiText.T(title),15,null,FontWeights.SemiBold));
                item.Children.Add(Text(Localization.UiText.T(detail),12,Muted));panel.Children.Add(item);
            }
            var card=Card(panel,new Thickness(28));card.Background=SeaLight;return card;
        }
        private UIElement BuildAccountShop()
        {
            var outer=new StackPanel();
            // Two package sections are built, first with false and then with true. The second gets
            // a top gap only if it is a FrameworkElement.
            outer.Children.Add(DataPackageSection(false));
            var traffic=DataPackageSection(true);
            if(traffic is FrameworkElement element)element.Margin=new Thickness(0,18,0,0);
            outer.Children.Add(traffic);
            outer.Margin=new Thickness(0,0,0,18);
            return outer;
        }
        /// <summary>
        /// Render-only mesh sample. It optionally sets a demo invite expiring ten minutes from now,
        /// and closes the management panel.
        /// </summary>
        internal void SetMeshWorkspaceFixture(bool invitation=false,bool pending=false)
        {
            if(!_renderMode)throw new InvalidOperationException();
            _invite=invitation?"TELLADEX-DEMO-INVITE-NOT-A-REAL-CODE":null;_inviteExpires=DateTimeOffset.UtcNow.AddMinutes(10);_meshManagementOpen=false;
            // With pending set, one incoming item of 240L*1024L = 245,760 bytes is added with a
            // new Guid; otherwise the list is empty.
            _fileItems=pending?new[]{new Platform.MeshFileItem(Guid.NewGuid(),"异地测试机","项目资料.zip",240L*1024L,true,Platform.FilePhase.Pending,0,"","",0,false)}:Array.Empty<Platform.MeshFileItem>();
        }
    }
}
