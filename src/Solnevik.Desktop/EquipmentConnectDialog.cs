/*
 * Pairs a network weighing scale with the current shop and device and saves the connection once
 * the user has confirmed a reading. Each attempt runs as one async cycle on the UI thread. The
 * cycle restores a saved scale where it can. Otherwise it gathers candidate addresses from the
 * typed IP, stored settings or network discovery, reads identity and weight from each, then polls
 * every 600 ms until one scale is chosen and its reading matches its own display. Buttons do not
 * start a second cycle while one runs: they set flags and cancel it, and the cycle's finally block
 * then closes, opens another screen or restarts. Shop and device are re-checked around every scale
 * exchange, so a change aborts the cycle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Solnevik.Scale;

namespace Solnevik.Desktop;

internal sealed class EquipmentConnectDialog:Form
{
    private readonly AppOptions options;
    /// <summary>
    /// Returns the shop and device currently active; it is read once as the owner at cycle start
    /// and compared on every later check.
    /// </summary>
    private readonly Func<Task<(string Shop,string Device)>> context;
    private readonly Func<CancellationToken,Task<string[]>> discover;
    private readonly Func<string,CancellationToken,Task<string>> identity;
    /// <summary>
    /// Reads one weight in grams for the given settings; Read and ShowWeight treat values as grams.
    /// </summary>
    private readonly Func<ScaleSettings,CancellationToken,Task<int>> read;
    private readonly Action<IWin32Window>? catalogueSetup;
    private bool catalogueRequested;
    internal bool OpenWebPreferences{get;private set;}
    /// <summary>
    /// True while a pairing cycle's task is unfinished; handlers use it to choose between acting
    /// now and deferring to Run's finally block.
    /// </summary>
    internal bool Busy=>!cycle.IsCompleted;
    private readonly Label heading=new(){AutoSize=true,MaximumSize=new(590,0),AccessibleName="Шаг подключения",
        Font=new("Segoe UI",18,FontStyle.Bold),Margin=new(3,10,3,12)};
    private readonly Label reading=new(){AutoSize=true,Text="",AccessibleName="Полученный вес",
        Font=new("Segoe UI",32,FontStyle.Bold)};
    private readonly Label status=new(){AutoSize=true,MaximumSize=new(590,0),AccessibleName="Результат подключения"};
    private readonly Button confirm=MainWindow.CreateActionButton("Да, столько же"),
        mismatch=MainWindow.CreateActionButton("Нет, отличается"),retry=MainWindow.CreateActionButton("Повторить"),
        cancel=MainWindow.CreateActionButton("Отмена");
    private readonly LinkLabel advanced=new(){Text="Расширенная диагностика",AutoSize=true,Margin=new(3,20,3,3)};
    private readonly LinkLabel manualLink=new(){Text="Подключить по IP",AutoSize=true};
    private readonly TextBox manualAddress=new(){Width=240,AccessibleName="IP-адрес весов"};
    private readonly Button manualConnect=MainWindow.CreateActionButton("Проверить этот IP");
    private readonly Button searchAgain=MainWindow.CreateActionButton("Найти автоматически");
    private readonly FlowLayoutPanel choices=new(){AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};
    /// <summary>
    /// Polls every 100 ms to hide a shown weight once it is 5 s old, so the user cannot confirm a
    /// stale number.
    /// </summary>
    private readonly System.Windows.Forms.Timer freshness=new(){Interval=100};
    private CancellationTokenSource? operation;
    private Task cycle=Task.CompletedTask;
    /// <summary>
    /// Each scale that answered during collection, with the weight read then; later rounds compare
    /// against that first weight to see which scale was loaded.
    /// </summary>
    private readonly List<(WeightConnection,int)>candidates=[];
    private (string Shop,string Device)owner;
    private WeightConnection? selected;
    /// <summary>
    /// displayed is the weight on screen and requested the weight the user confirmed; the paired
    /// tick counts measure their age against the 5000 ms limit.
    /// </summary>
    private int? displayed,requested;
    private long displayedAt,requestedAt;
    private bool closeRequested,diagnosticsRequested,rejected,completed;
    /// <summary>
    /// explicitAddress holds a scale the user picked from the choice buttons; requestedAddress
    /// holds a typed IP and survives across cycles.
    /// </summary>
    private string? explicitAddress,requestedAddress;
    private bool forceSearch,restartRequested;
    private ScaleSettings? catalogueConnection;
    internal EquipmentConnectDialog(AppOptions options,
        Func<Task<(string Shop,string Device)>> context,
        Func<CancellationToken,Task<string[]>>? discover=null,
        Func<string,CancellationToken,Task<string>>? identity=null,
        Func<ScaleSettings,CancellationToken,Task<int>>? read=null,
        Action<IWin32Window>? catalogueSetup=null,
        Action<IWin32Window>? paymentSetup=null)
    {
        this.options=options;this.context=context;this.catalogueSetup=catalogueSetup;
        // Progress is shown only while the dialog is alive and the token is still the current
        // operation's, so a cancelled search cannot overwrite a newer cycle's status.
        this.discover=discover??(async token=>(await ScaleNetworkDiscovery.Find(options,token,new Progress<(int Completed,int Total)>(p=>{
            if(!IsDisposed&&operation?.Token==token&&!token.IsCancellationRequested)
                status.Text=$"Проверяем сеть кассы: {p.Completed*100/Math.Max(1,p.Total)}%.";
        }))));
        this.identity=identity??((address,token)=>ScaleNetworkDiscovery.Identity(options,address,token));
        // The worker's reply goes through RequireWeight, so a reply without a weight fails like
        // any other read.
        this.read=read??(async(settings,token)=>ScaleWorker.RequireWeight(
            await ScaleWorker.Run(options,settings,"weight",null,null,token)));
        Text="Solnevik · оборудование";
        WindowFit.Apply(this,new(720,700),new(690,530));
        StartPosition=FormStartPosition.CenterScreen;Font=new("Segoe UI",12);
        FlowLayoutPanel body=new(){Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,
            AutoScroll=true,Padding=new Padding(24)};
        Controls.Add(body);
        if(paymentSetup is not null)
        {
            Button paymentButton=MainWindow.CreateActionButton("Платёжные терминалы");
            paymentButton.Click+=(_,_)=>paymentSetup(this);body.Controls.Add(paymentButton);
        }
        body.Controls.Add(new Label{Text="Весы Rongta RLS1100",AutoSize=true,ForeColor=Color.DimGray});
        body.Controls.Add(manualLink);
        FlowLayoutPanel manual=new(){AutoSize=true,Visible=false};
        manual.Controls.Add(manualAddress);manual.Controls.Add(manualConnect);body.Controls.Add(manual);
        searchAgain.Visible=false;
        body.Controls.Add(searchAgain);
        body.Controls.Add(heading);body.Controls.Add(reading);body.Controls.Add(status);body.Controls.Add(choices);
        FlowLayoutPanel actions=new(){AutoSize=true};actions.Controls.Add(confirm);actions.Controls.Add(mismatch);
        body.Controls.Add(actions);body.Controls.Add(retry);body.Controls.Add(cancel);
        body.Controls.Add(advanced);
        if(catalogueSetup is not null)
        {
            Button goods=MainWindow.CreateActionButton("Товары и этикетки");
            // While a cycle runs, the catalogue is opened by Run's finally block after
            // cancellation completes; when idle it opens at once.
            goods.Click+=(_,_)=>{catalogueRequested=true;StopReading();if(!Busy)OpenCatalogue();};
            body.Controls.Add(goods);
            Button stickers=MainWindow.CreateActionButton("Наклейки и принтер");
            // Sets a flag the caller can read after the dialog closes; the dialog itself opens
            // nothing here.
            stickers.Click+=(_,_)=>{OpenWebPreferences=true;Close();};
            body.Controls.Add(stickers);
            body.Controls.Add(new Label{AutoSize=true,MaximumSize=new(590,0),
                Text="Одни весы — для веса в чеке и товаров.\n"+
                    "Передача товаров включается отдельно, после проверки этикетки."});
        }
        // The report uses the typed IP first, then the selected scale, then whatever text is in
        // the address box.
        body.Controls.Add(ScaleConnectionReport.Button(this,options,
            ()=>requestedAddress??selected?.Address??manualAddress.Text.Trim()));
        manualLink.LinkClicked+=(_,_)=>
        {
            manual.Visible=searchAgain.Visible=true;StopReading();manualAddress.Focus();
        };
        manualConnect.Click+=(_,_)=>
        {
            string address=manualAddress.Text.Trim();
            // Only local addresses are accepted, the same test Collect applies to discovered ones.
            if(!ScaleExchange.LocalAddress(address))
            {
                status.Text="Введите локальный IP с дисплея весов, например 192.168.1.87.";
                return;
            }
            requestedAddress=address;forceSearch=false;
            // A running cycle is cancelled, and restartRequested makes its finally block start a
            // new one that picks up requestedAddress.
            if(Busy){restartRequested=true;StopReading();return;}
            Start();
        };
        searchAgain.Click+=(_,_)=>
        {
            // Clearing the typed IP and forcing search makes the next cycle skip both the
            // saved-scale shortcut and the known addresses.
            requestedAddress=null;forceSearch=true;
            if(Busy){restartRequested=true;StopReading();return;}
            Start();
        };
        confirm.Click+=(_,_)=>
        {
            // Confirmation counts only for a weight of at least 100 g shown less than 5 s ago; the
            // loop in Run then re-reads and must get the same number.
            if(displayed is>=100&&Environment.TickCount64-displayedAt<5000)
            {
                requested=displayed;requestedAt=Environment.TickCount64;
                // Both buttons stay disabled until the loop consumes the request, which prevents
                // double confirmation.
                confirm.Enabled=mismatch.Enabled=false;
            }
        };
        // rejected makes the cancellation handler in Run report a mismatch instead of a plain
        // stop.
        mismatch.Click+=(_,_)=>{rejected=true;StopReading();};retry.Click+=(_,_)=>Start();
        // Closing is refused while busy; instead the cycle is cancelled and the user closes from
        // the idle state.
        cancel.Click+=(_,_)=>{if(!Busy)Close();else StopReading();};
        advanced.Click+=(_,_)=>
        {
            diagnosticsRequested=true;StopReading();if(!Busy)OpenDiagnostics();
        };
        freshness.Tick+=(_,_)=>
        {if(displayed is not null&&Environment.TickCount64-displayedAt>=5000)ClearReading();};
        // The first cycle starts only once the form is shown, so status updates land on visible
        // controls.
        freshness.Start();Shown+=(_,_)=>Start();
        // A close during a cycle is cancelled and remembered; Run's finally block posts Close,
        // which runs after the task has completed and Busy is false.
        FormClosing+=(_,e)=>{if(Busy){e.Cancel=true;closeRequested=true;operation?.Cancel();ClearReading();}};
        // The visibility reset is a separate constructor statement after the handler, hiding the
        // confirm, mismatch and retry buttons until a cycle needs them.
        FormClosed+=(_,_)=>freshness.Dispose();confirm.Visible=mismatch.Visible=retry.Visible=false;
    }
    private void Start()
    {
        // A call while busy is ignored, so only one cycle exists at a time.
        if(!Busy)cycle=Run();
    }
    private async Task CheckContext(CancellationToken token)
    {
        // The token is checked before and after the await so a cancellation during the context
        // lookup is not missed.
        token.ThrowIfCancellationRequested();
        var current=await context();
        // A shop or device differing from the one captured at cycle start aborts the cycle with a
        // user-facing message.
        if(current.Shop!=owner.Shop||current.Device!=owner.Device)
            throw new InvalidDataException("Касса изменилась. Откройте подключение в нужной кассе.");
        token.ThrowIfCancellationRequested();
    }
    private void ClearReading()
    {
        displayed=null;reading.Text="";confirm.Visible=mismatch.Visible=false;
    }
    private void StopReading()
    {requested=null;ClearReading();operation?.Cancel();}
    private void ShowWeight(int weight)
    {
        // Below 100 g counts as an empty scale; the reading is hidden, so nothing under that
        // threshold can be confirmed.
        if(weight<100)
        {
            ClearReading();heading.Text="Положите товар на весы";
            status.Text="От 100 г. Дождитесь, пока показание перестанет меняться.";return;
        }
        displayed=weight;displayedAt=Environment.TickCount64;
        // Grams are shown as kilograms with three decimals, e.g. 1250 becomes 1.250 кг.
        reading.Text=$"{weight/1000m:0.000} кг";heading.Text="На дисплее весов столько же?";
        status.Text="Сравните это число с дисплеем весов.";
        // Warns when the catalogue settings point at a scale with another hardware address or
        // driver directory than the selected one.
        if(catalogueConnection is not null&&selected is not null&&
            (catalogueConnection.HardwareAddress!=selected.HardwareAddress||
             catalogueConnection.DriverDirectory!=selected.DriverDirectory))
        {
            status.Text+=" Для товаров были сохранены другие или неподтверждённые весы. "+
                "Подтверждение выберет эти весы для обеих функций. Передачу товаров потребуется "+
                "проверить заново; прежние настройки и очереди сохранятся.";
        }
        confirm.Visible=mismatch.Visible=true;
        // While a confirmation is pending the buttons stay disabled, even though a fresh weight is
        // displayed.
        confirm.Enabled=mismatch.Enabled=requested is null;
    }
    private async Task<int> Read(WeightConnection connection,CancellationToken token)
    {
        // Context and identity are checked both before and after the weight read, so a weight is
        // only used if the same register and the same device held for the whole exchange.
        await CheckContext(token);
        await WeightReconnect.CheckIdentity(connection,identity,token);
        // Settings are built from the connection's shop, address, driver directory and hardware
        // address; the other arguments are fixed.
        int weight=await read(new(connection.ShopId,connection.Address,connection.DriverDirectory,
            false,false,0,0,false,"","",connection.HardwareAddress,null),token);
        await CheckContext(token);
        await WeightReconnect.CheckIdentity(connection,identity,token);
        // Accepts 0 to 30000 g inclusive; anything outside aborts the read instead of being shown.
        if(weight is<0 or>30000)
            throw new InvalidDataException("Весы вернули некорректное показание. Вес не использован.");
        return weight;
    }
    private async Task Run()
    {
        // Resets everything from the previous cycle, including the old choice buttons, which are
        // disposed rather than just removed.
        ClearReading();requested=null;selected=null;candidates.Clear();while(choices.Controls.Count>0)choices.Controls[0].Dispose();choices.Enabled=true;
        completed=rejected=false;catalogueConnection=null;explicitAddress=null;retry.Visible=false;cancel.Text="Отмена";
        using CancellationTokenSource cancellation=new(TimeSpan.FromMinutes(2));operation=cancellation;
        // The 2-minute limit on the source makes a stalled cycle end through the same cancellation
        // path as the Cancel button.
        CancellationToken token=cancellation.Token;
        try
        {
            // The owner is captured before any work; every later CheckContext compares against it.
            owner=await context();await CheckContext(token);
            heading.Text="Ищем весы…";
            status.Text="Проверяем сеть кассы. Обычно это занимает несколько секунд.";
            var saved=WeightConnection.ReadFor(options.DataDirectory,owner.Shop,owner.Device);
            catalogueConnection=ScaleWorker.SettingsFor(options,owner.Shop,owner.Device);
            // True when no device connection record exists and the saved weight connection and
            // catalogue settings disagree on driver, or on hardware address, or on IP when the
            // catalogue has no valid identity; such a setup skips the shortcut below.
            bool oldSeparate=ScaleDeviceConnection.Read(options.DataDirectory,owner.Shop,owner.Device)is null&&
                saved is not null&&catalogueConnection is not null&&
                (saved.DriverDirectory!=catalogueConnection.DriverDirectory||
                 (WeightReconnect.ValidIdentity(catalogueConnection.HardwareAddress)
                     ?saved.HardwareAddress!=catalogueConnection.HardwareAddress
                     :saved.Address!=catalogueConnection.Address));
            // Shortcut: without a typed IP or forced search, a saved connection that can weigh and
            // has a valid identity is resolved and test-read, with no user confirmation.
            if(requestedAddress is null&&!forceSearch&&!oldSeparate&&
                saved?.CanWeigh==true&&WeightReconnect.ValidIdentity(saved.HardwareAddress))
            {
                var restored=await WeightReconnect.Resolve(saved,identity,discover,token);
                selected=restored;await Read(restored,token);await CheckContext(token);
                // The stored connection is re-read and compared with the one loaded earlier; a
                // change made elsewhere during the cycle aborts instead of being overwritten.
                if(WeightConnection.ReadFor(options.DataDirectory,owner.Shop,owner.Device)!=saved)
                    throw new InvalidDataException("Настройки изменились. Повторите подключение.");
                // Saved again only if resolution changed it or the device connection record is
                // missing.
                if(restored!=saved||ScaleDeviceConnection.Read(options.DataDirectory,owner.Shop,owner.Device)is null)
                    WeightConnection.Save(options.DataDirectory,restored);
                Connected();return;
            }
            var catalogueSettings=catalogueConnection;
            // Catalogue settings are ignored if they belong to another shop or name a non-empty
            // device other than this one.
            if(catalogueSettings?.ShopId!=owner.Shop||catalogueSettings.AutoDeviceId is not ""and var deviceId&&deviceId!=owner.Device)
                catalogueSettings=null;
            // Known addresses are ordered typed IP, saved, catalogue, then filtered to local ones
            // and de-duplicated.
            string[] known=new[]{requestedAddress,saved?.Address,catalogueSettings?.Address}
                .Where(a=>ScaleExchange.LocalAddress(a??"")).Cast<string>()
                .Distinct().ToArray();
            // A typed IP is tried alone; otherwise known addresses are used unless search is
            // forced or none exist, in which case discovery runs.
            var addresses=requestedAddress is not null?new[]{requestedAddress}:
                !forceSearch&&known.Length>0?known:await discover(token);
            ScaleDiagnosticLog.Record(options.DataDirectory,"pairing","candidates",requestedAddress,
                $"Known={known.Length}; candidates={addresses.Length}");
            await CheckContext(token);List<string> failures=[];var attempted=new HashSet<string>();
            async Task Collect(string[] found)
            {
                addresses=found.Where(ScaleExchange.LocalAddress).Distinct().Where(a=>!attempted.Contains(a)).Order(StringComparer.Ordinal).ToArray();
                // More than eight new addresses abort the cycle, because each one costs an
                // identity request and a weight read.
                if(addresses.Length>8)
                    throw new InvalidDataException(
                        "Найдено слишком много устройств. Откройте расширенную диагностику для подключения нужных весов.");
                for(int index=0;index<addresses.Length;index++)
                {
                    string address=addresses[index];
                    attempted.Add(address);
                    status.Text=$"Проверяем чтение веса: {index+1} из {addresses.Length}…";
                    try
                    {
                        string identity=await this.identity(address,token);
                        await CheckContext(token);
                        // A device without a valid identity cannot be told apart later, so it is
                        // recorded as a failure and not offered.
                        if(!WeightReconnect.ValidIdentity(identity))
                            throw new InvalidDataException(
                                "Не удалось запомнить устройство в этой сети. Автоподключение недоступно; "+
                                "откройте расширенную диагностику.");
                        // The driver follows the stored record whose address matches; an unknown
                        // address gets the bundled driver.
                        string? selectedDriver=saved?.Address==address?saved.DriverDirectory:
                            catalogueSettings?.Address==address?catalogueSettings.DriverDirectory:
                                RongtaBundle.Bundled;
                        var connection=new WeightConnection(owner.Shop,owner.Device,address,
                            selectedDriver,0,null,identity);
                        candidates.Add((connection,await Read(connection,token)));
                    }
                    catch(Exception exception)when(exception is InvalidDataException or ScaleNetworkException)
                    {
                        // Per-address failures are kept so that, if no scale answers, the first
                        // one can be shown to the user.
                        failures.Add(exception.Message);
                        ScaleDiagnosticLog.Record(options.DataDirectory,"pairing",ScaleDiagnosticLog.Code(exception),address,exception.Message);
                    }
                }
            }
            await Collect(addresses);
            // When the known addresses all failed, the network is searched once before giving up.
            if(candidates.Count==0&&requestedAddress is null&&!forceSearch&&known.Length>0)
            {
                await CheckContext(token);
                status.Text="Сохранённый адрес не отвечает. Ищем весы в сети кассы…";
                await Collect(await discover(token));
            }
            await CheckContext(token);
            if(candidates.Count==0)
                throw new InvalidDataException(failures.Count>0?
                    "Чтение веса не подтверждено. "+failures.First():
                    "Поиск не получил ответа весов. "+
                    "Если адрес известен, нажмите «Подключить по IP». Иначе проверьте питание и кабель.");
            // Two candidates with the same hardware address cannot be told apart, so automatic
            // selection stops here.
            if(candidates.Select(c=>c.Item1.HardwareAddress).Distinct().Count()!=candidates.Count)
                throw new InvalidDataException(
                    "Сеть не позволяет различить эти весы. Автоматический выбор недоступен; "+
                    "откройте расширенную диагностику.");
            // A single candidate is selected at once; several must first be told apart by a weight
            // change.
            selected=candidates.Count==1?candidates[0].Item1:null;
            heading.Text="Положите товар на весы";
            status.Text=candidates.Count==1
                ?"От 100 г. Solnevik дождётся стабильного показания."
                :"На те весы, которые хотите подключить. Solnevik посмотрит, где изменится вес.";
            // lastChanged holds the only scale that moved in the previous round; rounds counts
            // rounds without selection.
            string? lastChanged=null;int rounds=0;
            while(true)
            {
                await Task.Delay(600,token);await CheckContext(token);
                if(selected is null)
                {
                    List<(WeightConnection Connection,int Weight)> values=[];
                    // Every candidate is re-read each round, and its weight is compared with the
                    // baseline taken during collection, not with the previous round.
                    foreach(var item in candidates)values.Add((item.Item1,await Read(item.Item1,token)));
                    var moved=values.Where(v=>v.Weight>=100&&
                        v.Weight!=candidates.Single(c=>c.Item1==v.Connection).Item2).ToArray();
                    string? changed=moved.Length==1?moved[0].Connection.Address:null;
                    // A scale is chosen when it alone differs from its baseline by load, at 100 g
                    // or more, in two rounds in a row, e.g. baseline 0 then 540 and 540.
                    if(changed is not null&&changed==lastChanged)selected=moved[0].Connection;lastChanged=changed;
                    rounds++;
                    // A choice button overrides the automatic choice on the next round.
                    if(explicitAddress is not null)
                        selected=candidates.Single(c=>c.Item1.Address==explicitAddress).Item1;
                    // After two undecided rounds the choice buttons are rebuilt every round with
                    // the latest weights.
                    if(selected is null&&rounds>=2)
                    {
                        heading.Text="Какие весы подключить?";
                        status.Text="Сравните показание с дисплеем. Если числа одинаковые, измените груз на нужных весах.";
                        // The last round's buttons are disposed, not just removed, so their handles do not pile up.
                        while(choices.Controls.Count>0)choices.Controls[0].Dispose();
                        for(int i=0;i<values.Count;i++)
                        {
                            var item=values[i];Button choice=MainWindow.CreateActionButton(
                                $"Весы {i+1} · {item.Weight/1000m:0.000} кг");
                            // Disabling the panel allows one pick per round; Run re-enables it
                            // after the selection.
                            choice.Click+=(_,_)=>{explicitAddress=item.Connection.Address;choices.Enabled=false;};
                            choices.Controls.Add(choice);
                        }
                    }
                    // Without a selection the loop waits for the next round; once chosen, the
                    // buttons go and the selected scale is read below.
                    if(selected is null)continue;
                    while(choices.Controls.Count>0)choices.Controls[0].Dispose();choices.Enabled=true;
                }
                int weight=await Read(selected,token);
                if(requested is int confirmedWeight)
                {
                    // A confirmation is consumed by exactly one read: saved only if under 5 s old
                    // and the new weight is identical, e.g. 1250 confirmed and 1250 read; a read
                    // of 1255 shows the new number for another comparison.
                    bool fresh=Environment.TickCount64-requestedAt<5000;requested=null;
                    if(fresh&&weight==confirmedWeight&&weight>=100)
                    {
                        await CheckContext(token);
                        if(WeightConnection.ReadFor(options.DataDirectory,owner.Shop,owner.Device)!=saved)
                            throw new InvalidDataException(
                                "Настройки весов изменились. Повторите подключение.");
                        // The confirmed connection is stored with a verification version and a UTC
                        // round-trip timestamp.
                        WeightConnection.Save(options.DataDirectory,selected with
                        {VerifiedVersion=2,VerifiedAt=DateTime.UtcNow.ToString("O")});
                        Connected();return;
                    }
                    status.Text="Показание изменилось. Сравните новое число с дисплеем.";
                }
                ShowWeight(weight);
            }
        }
        catch(OperationCanceledException)
        {
            // Reached by Cancel, mismatch, close, restart, the catalogue or diagnostics buttons,
            // and the 2-minute timeout; only mismatch changes the message.
            ScaleDiagnosticLog.Record(options.DataDirectory,"pairing","cancelled",requestedAddress,null);
            ClearReading();heading.Text=rejected?"Показания отличаются":"Подключение остановлено";
            status.Text=rejected
                ?"Проверьте единицы и дисплей весов. Повторите или откройте расширенную диагностику. "+
                    "Подключение не сохранено."
                :"Проверьте питание и кабель. Можно повторить.";
        }
        catch(Exception exception)
        {
            ScaleDiagnosticLog.Record(options.DataDirectory,"pairing",ScaleDiagnosticLog.Code(exception),requestedAddress,ScaleDiagnosticLog.Message(exception,"Не удалось завершить подключение."));ClearReading();
            heading.Text="Не удалось подключить весы";
            // Messages raised by this dialog and the network layer are shown as written; a JSON
            // failure is reported as corrupt saved settings.
            status.Text=exception is InvalidDataException or ScaleNetworkException
                ?exception.Message
                :exception is System.Text.Json.JsonException
                    ?"Сохранённое подключение повреждено. Откройте расширенную диагностику. Остальные данные сохранены."
                    :"Проверьте питание и кабель. Если ошибка повторится, откройте расширенную диагностику.";
        }
        finally
        {
            // operation is cleared so later StopReading calls do not touch the disposed source.
            ClearReading();operation=null;
            retry.Visible=!completed;cancel.Text="Закрыть";
            searchAgain.Visible=!completed;
            // Deferred actions are posted so they run after this cycle's task has completed and
            // Busy is false; at most one runs, close taking priority.
            if(closeRequested)BeginInvoke(Close);
            else if(catalogueRequested)BeginInvoke(OpenCatalogue);
            else if(diagnosticsRequested)BeginInvoke(OpenDiagnostics);
            else if(restartRequested){restartRequested=false;BeginInvoke(Start);}
        }
    }
    private void Connected()
    {
        // completed keeps retry and search hidden in the finally block that follows.
        completed=true;
        ClearReading();choices.Controls.Clear();heading.Text="Весы подключены";
        status.Text="Solnevik запомнила их для этой кассы. При следующем запуске связь восстановится автоматически.";
        ScaleDiagnosticLog.Record(options.DataDirectory,"pairing","connected",selected?.Address??requestedAddress,null);
    }
    private void OpenDiagnostics()
    {
        diagnosticsRequested=false;
        using WeightSetupDialog dialog=new(options,context,null,null,null);
        dialog.ShowDialog(this);
    }
    private void OpenCatalogue()
    {
        // The flag is cleared first, so a later cycle's finally block does not open the catalogue
        // again.
        catalogueRequested=false;catalogueSetup?.Invoke(this);
    }
    protected override void Dispose(bool disposing)
    {
        // Cancels any running cycle so its pending scale exchanges stop with the form.
        if(disposing){operation?.Cancel();freshness.Dispose();}
        base.Dispose(disposing);
    }
}
