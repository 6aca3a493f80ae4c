/*
 * A WinForms launcher window for a game client: choosing the game folder, checking, updating and
 * starting the client, installing and removing addons from a catalog, backing up and restoring
 * WTF, and updating the launcher itself. Every long action goes through Run. Run keeps one
 * CancellationTokenSource in active, disables every button made by Button, and turns them back on
 * when the action ends. Engine work runs on pool threads and reports through Progress, which
 * throttles reports and marshals them onto the UI thread. A close requested during an action first
 * cancels it, and the form closes once Run has finished.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
namespace BrabeRex.Lite {
    /// <summary>
    /// The constructor builds the whole interface and wires the events; the remaining members are
    /// the actions and helpers those events call.
    /// </summary>
    internal sealed class LauncherForm : Form {
        public void SelectTab(int index) { tabs.SelectedIndex=index; }
        readonly Color background=Color.FromArgb(23,22,20),panel=Color.FromArgb(36,33,29),gold=Color.FromArgb(218,174,90);
        readonly TextBox folder=new TextBox{Dock=DockStyle.Fill,ReadOnly=true};
        readonly TextBox log=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,WordWrap=true};
        readonly ListView addons=new ListView{View=View.Details,FullRowSelect=true,MultiSelect=false,Dock=DockStyle.Fill,HideSelection=false};
        readonly Label status=new Label{Text="Выберите папку игры и проверьте обновления",Dock=DockStyle.Fill,AutoEllipsis=true,TextAlign=ContentAlignment.MiddleLeft};
        readonly ProgressBar bar=new ProgressBar{Dock=DockStyle.Fill,Style=ProgressBarStyle.Marquee,Visible=false};
        readonly ThemeTabs tabs=new ThemeTabs{Dock=DockStyle.Fill};
        /// <summary>
        /// Filled by Button, so it holds every action button. The cancel button is made directly
        /// and is never added, which keeps it usable while Run has the others disabled.
        /// </summary>
        readonly System.Collections.Generic.List<Control> actions=new System.Collections.Generic.List<Control>();
        readonly Button cancel=new ThemeButton{Text="Отменить",Width=110,Height=34,Enabled=false};
        /// <summary>
        /// This file holds only the chosen game folder path as plain text; the preferences live in
        /// a JSON file in the same directory.
        /// </summary>
        readonly string settings=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"brabeRex Launcher Lite","settings.txt");
        /// <summary>
        /// Set only while Run has an action in progress. Progress also compares against it by
        /// reference to drop reports from an action that has already ended.
        /// </summary>
        CancellationTokenSource active;
        System.Collections.Generic.IReadOnlyList<AddonPackage> packages=new System.Collections.Generic.List<AddonPackage>();
        readonly NotifyIcon tray=new NotifyIcon();
        /// <summary>
        /// 60 × 60 × 1000 ms, so the self-update check repeats hourly once the Shown handler starts
        /// the timer.
        /// </summary>
        readonly System.Windows.Forms.Timer updateTimer=new System.Windows.Forms.Timer{Interval=60*60*1000};
        LauncherPreferences preferences=new LauncherPreferences();
        /// <summary>
        /// Once set, FormClosing no longer hides to the tray, and Run's finally closes the form
        /// when the current action ends.
        /// </summary>
        bool exitPending;
        /// <summary>
        /// Smoke mode skips tray hiding on minimize and close, and skips the startup update check
        /// and catalog load.
        /// </summary>
        readonly bool smokeMode;
        /// <summary>
        /// progressTicks is the time of the last accepted progress report and is accessed through
        /// Interlocked because engine callbacks arrive on worker threads. The name, bytes and time
        /// fields hold the previous byte sample, which Progress uses to compute speed.
        /// </summary>
        long progressTicks;string progressName,lastStage,lastProgress;long progressBytes;DateTime progressAt,lastActivity;
        string PreferencesPath { get { return Path.Combine(Path.GetDirectoryName(settings),"preferences.json"); } }
        public LauncherForm(bool smoke=false){
            smokeMode=smoke;
            // If the file cannot be read or parsed, the default LauncherPreferences created in the
            // field initializer is kept and the failure is only logged.
            try{preferences=LauncherPreferences.Load(PreferencesPath);}catch(Exception error) when(error is IOException||error is JsonException){Record("Не удалось прочитать настройки: "+error.Message);}
            Text="brabeRex Lite — 1.0";Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);Size=new Size(1000,740);MinimumSize=new Size(800,620);StartPosition=FormStartPosition.CenterScreen;BackColor=background;ForeColor=Color.WhiteSmoke;Font=new Font("Segoe UI",9F);AutoScaleMode=AutoScaleMode.Dpi;
            // The five rows are the 155 px banner, the 54 px folder row, the tabs taking the rest,
            // the 50 px footer, and the 8 px progress bar.
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5,Padding=new Padding(16),BackColor=background};root.RowStyles.Add(new RowStyle(SizeType.Absolute,155));root.RowStyles.Add(new RowStyle(SizeType.Absolute,54));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,50));root.RowStyles.Add(new RowStyle(SizeType.Absolute,8));
            // The paint handler draws black at alpha 100 over the stretched image to darken it
            // behind the gold title.
            var hero=new Panel{Dock=DockStyle.Fill,BackgroundImageLayout=ImageLayout.Stretch,BackColor=panel};hero.BackgroundImage=Image.FromFile(System.IO.Path.Combine(Application.StartupPath,"assets","background.jpg"));hero.Paint += (s,e)=>{using(var brush=new SolidBrush(Color.FromArgb(100,0,0,0)))e.Graphics.FillRectangle(brush,hero.ClientRectangle);};
            var emblem=new PictureBox{Image=Image.FromFile(System.IO.Path.Combine(Application.StartupPath,"assets","emblem.png")),SizeMode=PictureBoxSizeMode.Zoom,Width=110,Dock=DockStyle.Left,BackColor=Color.Transparent};
            var title=new Label{Text="brabeRex  LITE\nБольше приключений. Меньше рутины.",Font=new Font("Segoe UI",16F,FontStyle.Bold),ForeColor=gold,AutoSize=false,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,BackColor=Color.Transparent};hero.Controls.Add(title);hero.Controls.Add(emblem);
            var pathPanel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Padding=new Padding(0,6,0,4)};pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,180));
            // Setting folder.Text fires TextChanged, which reloads the addon list for the new
            // folder. The trailing await exists only so the lambda fits Button's Func<Task>.
            var chooseFolder=Button("Папка игры",async()=>{using(var dialog=new FolderBrowserDialog{Description="Выберите папку клиента или отдельную пустую папку для установки",ShowNewFolderButton=true}){if(dialog.ShowDialog(this)==DialogResult.OK){folder.Text=dialog.SelectedPath;SaveSettings();Record("Папка игры выбрана. Состояние аддонов обновлено.");}}await Task.CompletedTask;});chooseFolder.Dock=DockStyle.Fill;chooseFolder.Margin=new Padding(4,0,4,0);
            pathPanel.Controls.Add(folder);pathPanel.Controls.Add(chooseFolder,1,0);
            var gamePage=new Panel{Text="Игра",BackColor=panel,Padding=new Padding(12)};var gamePanel=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,ColumnCount=1};gamePanel.RowStyles.Add(new RowStyle(SizeType.Absolute,62));gamePanel.RowStyles.Add(new RowStyle(SizeType.Absolute,94));gamePanel.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            gamePanel.Controls.Add(new Label{Text="Установка и обновление клиента\nПроверенные файлы переиспользуются. Прерванная загрузка продолжается после повторного запуска.",Dock=DockStyle.Fill,ForeColor=Color.WhiteSmoke});
            var actionsFlow=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=false,WrapContents=true};
            // The manifest is fetched on the UI context and the engine call runs on the pool. This
            // button and the next one differ only in the bool passed to UpdateGameAsync, which is
            // false here and true there.
            actionsFlow.Controls.Add(Button("Проверить / обновить",()=>Run(async token=>{var manifest=await Manifest(token);var engine=Engine();await Task.Run(()=>engine.UpdateGameAsync(manifest,false,token),token);})) );
            actionsFlow.Controls.Add(Button("Полная проверка",()=>Run(async token=>{var manifest=await Manifest(token);var engine=Engine();await Task.Run(()=>engine.UpdateGameAsync(manifest,true,token),token);})) );
            // The last argument passes preferences.ClearCache read at click time, so toggling the
            // setting takes effect on the next launch without a restart.
            actionsFlow.Controls.Add(Button("ИГРАТЬ",()=>Run(async token=>{var manifest=await Manifest(token);var engine=Engine();await Task.Run(()=>engine.PlayAsync(manifest,token,null,preferences.ClearCache),token);}),true) );
            // Not wrapped in Run here: RestoreWtf shows its dialogs first and calls Run itself
            // only after the user confirms.
            actionsFlow.Controls.Add(Button("Восстановить WTF",RestoreWtf));
            actionsFlow.Controls.Add(Button("Копия WTF",()=>Run(token=>{var engine=Engine();return Task.Run(()=>BackupWtf(engine,token),token);})));
            gamePanel.Controls.Add(actionsFlow);gamePanel.Controls.Add(log);gamePage.Controls.Add(gamePanel);
            // Addons page
            var addonsPage=new Panel{Text="Аддоны",Padding=new Padding(10),BackColor=panel};var addonsPanel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2};addonsPanel.RowStyles.Add(new RowStyle(SizeType.Percent,100));addonsPanel.RowStyles.Add(new RowStyle(SizeType.Absolute,80));
            // The third column takes whatever width the first two leave, never less than 180 px.
            // For example, a 700 px client width gives 700 − 285 − 110 = 305.
            addons.Columns.Add("Аддон",285);addons.Columns.Add("Версия",110);addons.Columns.Add("Состояние",220);addons.SizeChanged+=(s,e)=>addons.Columns[2].Width=Math.Max(180,addons.ClientSize.Width-addons.Columns[0].Width-addons.Columns[1].Width);
            var addonButtons=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true};
            addonButtons.Controls.Add(Button("Обновить каталог",()=>Run(LoadAddons)));
            addonButtons.Controls.Add(Button("Установить / обновить",()=>ChangeAddon(false)));
            addonButtons.Controls.Add(Button("Удалить аддон",()=>ChangeAddon(true)));
            addonsPanel.Controls.Add(addons);addonsPanel.Controls.Add(addonButtons);addonsPage.Controls.Add(addonsPanel);
            // Settings page
            var settingsPage=new Panel{Text="Настройки",Padding=new Padding(16),BackColor=panel};var settingsFlow=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false};
            settingsFlow.Controls.Add(new Label{Text="Служебные данные: LocalAppData → brabeRex Launcher Lite\nПеред изменениями закройте игру и основной лаунчер через трей.\nРезервные копии обновлений сохраняются; WTF и ручные аддоны вне выбранного пакета не удаляются.",Width=700,Height=85,ForeColor=Color.WhiteSmoke});
            AddPreference(settingsFlow,"Крестик — свернуть в трей",preferences.CloseToTray,value=>preferences.CloseToTray=value);
            AddPreference(settingsFlow,"Сворачивать в трей кнопкой сворачивания",preferences.MinimizeToTray,value=>preferences.MinimizeToTray=value);
            AddPreference(settingsFlow,"Очищать Cache перед запуском игры",preferences.ClearCache,value=>preferences.ClearCache=value);
            AddPreference(settingsFlow,"Автоматически проверять обновления Lite",preferences.CheckUpdates,value=>preferences.CheckUpdates=value);
            settingsFlow.AutoScroll=true;
            settingsFlow.Controls.Add(Button("Выход из лаунчера",()=>{RequestExit();return Task.CompletedTask;}));
            settingsFlow.Controls.Add(Button("Проверить обновление Lite",()=>Run(CheckSelfUpdate)));
            // Writes the log contents as UTF-8 without a byte-order mark under a .md name; nothing
            // else is added to the text.
            settingsFlow.Controls.Add(Button("Сохранить диагностику",async()=>{using(var dialog=new SaveFileDialog{Filter="Markdown|*.md",FileName="brabeRex-Lite-diagnostics.md"}){if(dialog.ShowDialog(this)==DialogResult.OK)File.WriteAllText(dialog.FileName,log.Text,new UTF8Encoding(false));}await Task.CompletedTask;}));
            settingsPage.Controls.Add(settingsFlow);
            tabs.AddPages(new Panel[]{gamePage,addonsPage,settingsPage});
            // Cancel only signals the token. The running action ends when the engine observes it,
            // and Run then reports the cancellation.
            var footer=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,120));footer.Controls.Add(status);footer.Controls.Add(cancel,1,0);Style(cancel);cancel.Click += (s,e)=>{status.Text="Отмена — завершение безопасного этапа…";active?.Cancel();};
            root.Controls.Add(hero);root.Controls.Add(pathPanel);root.Controls.Add(tabs);root.Controls.Add(footer);root.Controls.Add(bar);Controls.Add(root);
            // Addon state is rebuilt when the folder changes and when the addons tab (index 1) is
            // opened with no action running. Errors here go to the log instead of a message box.
            folder.BackColor=panel;folder.ForeColor=Color.Gainsboro;folder.BorderStyle=BorderStyle.FixedSingle;folder.TextChanged+=(s,e)=>{try{RefreshAddons();}catch(Exception error){Record("Ошибка состояния аддонов: "+error.Message);}};tabs.SelectedIndexChanged+=(s,e)=>{if(tabs.SelectedIndex==1&&active==null)try{RefreshAddons();}catch(Exception error){Record("Ошибка состояния аддонов: "+error.Message);}};
            log.BackColor=background;log.ForeColor=Color.Gainsboro;log.BorderStyle=BorderStyle.None;addons.BackColor=background;addons.ForeColor=Color.Gainsboro;addons.BorderStyle=BorderStyle.None;addons.OwnerDraw=true;addons.DrawColumnHeader+=(s,e)=>{using(var brush=new SolidBrush(panel))e.Graphics.FillRectangle(brush,e.Bounds);TextRenderer.DrawText(e.Graphics,e.Header.Text,Font,e.Bounds,gold,TextFormatFlags.VerticalCenter);};addons.DrawSubItem+=(s,e)=>{using(var brush=new SolidBrush(e.Item.Selected?Color.FromArgb(75,61,39):background))e.Graphics.FillRectangle(brush,e.Bounds);TextRenderer.DrawText(e.Graphics,e.SubItem.Text,Font,e.Bounds,Color.Gainsboro,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);};
            Record("brabeRex Lite 1.0 · "+Environment.OSVersion+" · процесс "+(IntPtr.Size*8)+" bit · OS64="+Environment.Is64BitOperatingSystem);
            // Only IOException is swallowed. A loaded path fires TextChanged like a chosen one, so
            // the addon list is built for it immediately.
            try{if(File.Exists(settings))folder.Text=File.ReadAllText(settings);}catch(IOException){}
            // Every 2 s during an action, if no report has reached the UI for at least 5 s, the
            // status shows the last stage with the wait time. For example, 7 s of silence appends
            // "ожидание данных 7 с".
            var heartbeat=new System.Windows.Forms.Timer{Interval=2000};heartbeat.Tick+=(s,e)=>{if(active!=null&&lastProgress!=null)if((DateTime.UtcNow-lastActivity).TotalSeconds>=5)status.Text=lastProgress+" · ожидание данных "+(int)(DateTime.UtcNow-lastActivity).TotalSeconds+" с · можно отменить";};heartbeat.Start();
            tray.Icon=Icon;tray.Text="brabeRex Lite — 1.0";var trayMenu=new ContextMenuStrip();
            trayMenu.Items.Add("Открыть brabeRex Lite",null,(s,e)=>RestoreWindow());trayMenu.Items.Add("Выход",null,(s,e)=>RequestExit());tray.ContextMenuStrip=trayMenu;tray.DoubleClick+=(s,e)=>RestoreWindow();
            Resize+=(s,e)=>{if(!smokeMode&&WindowState==FormWindowState.Minimized&&preferences.MinimizeToTray)HideToTray();};
            // A user close with CloseToTray set only hides the window, unless an exit was
            // requested. Any other close marks exitPending. If an action is running, the close is
            // deferred and the action cancelled, and Run's finally closes the form afterwards.
            FormClosing+=(s,e)=>{if(!smokeMode&&!exitPending&&e.CloseReason==CloseReason.UserClosing&&preferences.CloseToTray){e.Cancel=true;HideToTray();return;}exitPending=true;if(active!=null){e.Cancel=true;status.Text="Завершение безопасного этапа и выход…";active.Cancel();}};
            FormClosed+=(s,e)=>{heartbeat.Dispose();updateTimer.Dispose();tray.Visible=false;tray.Dispose();trayMenu.Dispose();};
            // Skipped while an action runs or an exit is pending. Run would also return at once if
            // active were set.
            updateTimer.Tick+=async(s,e)=>{if(preferences.CheckUpdates&&active==null&&!exitPending)await Run(CheckSelfUpdate);};
            // The startup steps run in sequence, and each later step is skipped if an exit became
            // pending, for example because the user accepted a self-update.
            if(!smoke){Shown+=async(s,e)=>{if(preferences.CheckUpdates)await Run(CheckSelfUpdate);if(!exitPending)await Run(LoadAddons);if(!exitPending)updateTimer.Start();};}
        }
        /// <summary>
        /// Each toggle updates the in-memory preferences first, then saves the whole set. A failed
        /// save is shown but leaves the in-memory change in place.
        /// </summary>
        void AddPreference(FlowLayoutPanel parent,string text,bool value,Action<bool> change){
            var check=new CheckBox{Text=text,Checked=value,AutoSize=true,ForeColor=Color.Gainsboro,Margin=new Padding(4,5,4,5)};
            check.CheckedChanged+=(s,e)=>{change(check.Checked);try{preferences.Save(PreferencesPath);}catch(Exception error){MessageBox.Show(this,error.Message,"Не удалось сохранить настройки");}};
            parent.Controls.Add(check);
        }
        void HideToTray(){tray.Visible=true;ShowInTaskbar=false;Hide();}
        void RestoreWindow(){ShowInTaskbar=true;Show();WindowState=FormWindowState.Normal;Activate();tray.Visible=false;}
        /// <summary>
        /// Setting exitPending before Close stops FormClosing from turning the close into a hide to
        /// the tray.
        /// </summary>
        void RequestExit(){exitPending=true;Close();}
        void SaveSettings(){Directory.CreateDirectory(Path.GetDirectoryName(settings));File.WriteAllText(settings,folder.Text);}
        void Style(Button button){button.FlatStyle=FlatStyle.Flat;button.BackColor=panel;button.ForeColor=gold;button.FlatAppearance.BorderColor=Color.FromArgb(85,76,56);}
        /// <summary>
        /// Exceptions from the click action, including one thrown before Run starts (such as no
        /// folder selected), end in a message box instead of escaping the event handler.
        /// </summary>
        Button Button(string text,Func<Task> click,bool primary=false){var button=new ThemeButton{Text=text,Width=175,Height=34,Margin=new Padding(4)};Style(button);if(primary){button.BackColor=gold;button.ForeColor=background;button.Font=new Font(Font,FontStyle.Bold);}button.Click+=async(s,e)=>{try{await click();}catch(Exception error){MessageBox.Show(this,error.Message,"brabeRex Lite");}};actions.Add(button);return button;}
        /// <summary>
        /// A new engine is created on every call, bound to the folder text at that moment. A blank
        /// folder throws, which callers surface through Button's message box or the log.
        /// </summary>
        ClientEngine Engine(){if(string.IsNullOrWhiteSpace(folder.Text))throw new IOException("Выберите папку игры.");return new ClientEngine(folder.Text,Progress,null,null);}
        /// <summary>
        /// Stored as lastProgress even if throttled. Reports within 1,500,000 ticks (0.15 s) of the
        /// last accepted one are dropped unless they are milestone messages. Text ending in "name —
        /// done / total" drives a 0–1000 bar. For example, 3 MiB of 12 MiB gives 250, and 3 MiB
        /// more on the same name 0.5 s later gives 6.0 MB/s. Other text shows a marquee and is
        /// logged only when it differs from the previous stage.
        /// </summary>
        void Progress(string text){var operation=active;lastProgress=text;var now=DateTime.UtcNow.Ticks;if(!text.StartsWith("Подготовка загрузки:")&&!text.StartsWith("Скачивание аддона:")&&!text.StartsWith("Игра обновлена")&&!text.StartsWith("Аддон установлен")&&!text.StartsWith("Аддон удалён")&&now-Interlocked.Read(ref progressTicks)<1500000)return;Interlocked.Exchange(ref progressTicks,now);if(IsHandleCreated&&!IsDisposed)BeginInvoke(new Action(()=>{if(active==null||active!=operation)return;lastActivity=DateTime.UtcNow;var match=System.Text.RegularExpressions.Regex.Match(text,"^(.*) — ([0-9]+) / ([0-9]+)$");if(!match.Success){status.Text=text;bar.Style=ProgressBarStyle.Marquee;if(lastStage!=text){lastStage=text;log.AppendText(DateTime.Now.ToString("HH:mm:ss")+"  "+text+Environment.NewLine);}return;}long done=long.Parse(match.Groups[2].Value),total=long.Parse(match.Groups[3].Value);string name=match.Groups[1].Value;DateTime nowTime=DateTime.UtcNow;double seconds=(nowTime-progressAt).TotalSeconds;double speed=name==progressName&&done>=progressBytes&&seconds>0?(done-progressBytes)/seconds/1048576.0:0;progressName=name;progressBytes=done;progressAt=nowTime;bar.Style=ProgressBarStyle.Continuous;bar.Maximum=1000;bar.Value=total==0?0:(int)Math.Min(1000.0,done*1000.0/total);status.Text=name+" — "+(total==0?0:done*100.0/total).ToString("F1")+"% файла · "+(done/1048576.0).ToString("F1")+" / "+(total/1048576.0).ToString("F1")+" МБ · "+speed.ToString("F1")+" МБ/с";}));}
        /// <summary>
        /// Touches controls directly, so it must be called on the UI thread; the background path
        /// for messages is Progress.
        /// </summary>
        void Record(string text){log.AppendText(DateTime.Now.ToString("HH:mm:ss")+"  "+text+Environment.NewLine);status.Text=text;}
        /// <summary>
        /// Reads keys/&lt;name&gt;.xml beside the executable and returns its text, which callers
        /// hand to the manifest, catalog and updater loaders.
        /// </summary>
        string Key(string name)=>File.ReadAllText(Path.Combine(Application.StartupPath,"keys",name+".xml"));
        /// <summary>
        /// The response is read with an 8 MiB limit, and the body and the manifest key go to
        /// GameManifest.Load. Its result is the only way a manifest reaches the engine.
        /// </summary>
        async Task<GameManifest> Manifest(CancellationToken token){Record("Получение и проверка подписи игрового манифеста…");using(var reader=new CdnReader())return GameManifest.Load(await reader.ReadAsync("https://launcher.example/manifest.json",8*1024*1024,token),Key("manifest"));}
        /// <summary>
        /// The catalog is read with a 2 MiB limit. packages is replaced only after a successful
        /// load, then the list is rebuilt.
        /// </summary>
        async Task LoadAddons(CancellationToken token){using(var reader=new CdnReader())packages=AddonCatalog.Load(await reader.ReadAsync("https://launcher.example/addons/catalog.json",2*1024*1024,token),Key("addons"));RefreshAddons();Record("Подпись каталога проверена. Аддонов: "+packages.Count);}
        /// <summary>
        /// With no folder, only the catalog is shown, marked as needing a folder. Otherwise, the
        /// addons the engine reports as retired are appended and marked removable, and every other
        /// entry gets its state from AddonStatus. The package object is kept in Tag for
        /// ChangeAddon.
        /// </summary>
        void RefreshAddons(){addons.Items.Clear();var displayed=folder.Text.Length==0?packages:packages.Concat(Engine().RetiredAddons(packages));foreach(var package in displayed){var state=package.Retired?"Доступно удаление":folder.Text.Length==0?"Выберите папку игры":Engine().AddonStatus(package);addons.Items.Add(new ListViewItem(new[]{package.Title,package.Version,state}){Tag=package});}}
        /// <summary>
        /// The confirmation comes before Run, so declining never disables the buttons. The refresh
        /// after the change resumes on the UI context, because the awaited lambda captures it.
        /// </summary>
        Task ChangeAddon(bool uninstall){if(addons.SelectedItems.Count==0){MessageBox.Show(this,"Выберите аддон в списке.");return Task.CompletedTask;}var package=(AddonPackage)addons.SelectedItems[0].Tag;if(MessageBox.Show(this,(uninstall?"Удалить ":"Установить / обновить ")+package.Title+"? Существующие файлы пакета будут сохранены в резервной копии. Настройки WTF сохраняются.","Аддоны",MessageBoxButtons.YesNo)!=DialogResult.Yes)return Task.CompletedTask;return Run(async token=>{var engine=Engine();await Task.Run(()=>engine.ChangeAddonAsync(package,uninstall,token),token);RefreshAddons();});}
        /// <summary>
        /// Engine() runs before the dialog, so with no folder the error appears without a dialog.
        /// The picker starts in the WTF_backups folder under the engine root.
        /// </summary>
        Task RestoreWtf(){var engine=Engine();using(var dialog=new FolderBrowserDialog{Description="Выберите папку снимка внутри WTF_backups",SelectedPath=Path.Combine(engine.Root,"WTF_backups"),ShowNewFolderButton=false}){if(dialog.ShowDialog(this)!=DialogResult.OK)return Task.CompletedTask;string snapshot=dialog.SelectedPath;if(MessageBox.Show(this,"Заменить текущие настройки WTF выбранной копией? Текущие файлы сохранятся для отката.","Восстановление WTF",MessageBoxButtons.YesNo)!=DialogResult.Yes)return Task.CompletedTask;return Run(token=>Task.Run(()=>engine.RestoreWtf(snapshot,token),token));}}
        /// <summary>
        /// The lease on the engine store is held for the whole copy. The target name combines the
        /// UTC time to the second with a GUID, so two backups in the same second get distinct
        /// folders.
        /// </summary>
        void BackupWtf(ClientEngine engine,CancellationToken token){using(new ClientLease(engine.Store)){string wtf=FileInspection.Resolve(engine.Root,"WTF");if(!Directory.Exists(wtf))throw new IOException("Папка WTF отсутствует.");string target=FileInspection.Resolve(engine.Root,"WTF_backups/"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"));CopyFolder(wtf,target,token);}}
        /// <summary>
        /// Recursive. Cancellation is checked before each file and after each 64 KiB chunk, so a
        /// cancel can leave a partly copied file in the target. The Resolve results are discarded,
        /// and copying uses the enumerated paths.
        /// </summary>
        static void CopyFolder(string source,string target,CancellationToken token){FileInspection.Resolve(Path.GetDirectoryName(source),Path.GetFileName(source));Directory.CreateDirectory(target);foreach(string file in Directory.GetFiles(source)){token.ThrowIfCancellationRequested();FileInspection.Resolve(source,Path.GetFileName(file));using(var from=File.OpenRead(file))using(var to=File.Create(Path.Combine(target,Path.GetFileName(file)))){var buffer=new byte[65536];int count;while((count=from.Read(buffer,0,buffer.Length))!=0){token.ThrowIfCancellationRequested();to.Write(buffer,0,count);}}}foreach(string folder in Directory.GetDirectories(source))CopyFolder(folder,Path.Combine(target,Path.GetFileName(folder)),token);}
        /// <summary>
        /// A 404 in an InvalidDataException is reported as an unpublished channel, not an error. A
        /// window hidden in the tray is restored before asking. Accepting starts the updater and
        /// sets exitPending, so the form closes when Run finishes.
        /// </summary>
        async Task CheckSelfUpdate(CancellationToken token){var updater=new LiteUpdater(Key("manifest"));bool ready;try{ready=await updater.Prepare(token,Progress);}catch(InvalidDataException error) when(error.Message.Contains("404")){Record("Канал обновления Lite ещё не опубликован. Игра и аддоны обновляются независимо.");return;}if(!ready){Record("Новых версий Lite нет.");return;}if(!Visible)RestoreWindow();if(MessageBox.Show(this,"Обновление Lite проверено. Установить и перезапустить?","Обновление",MessageBoxButtons.YesNo)==DialogResult.Yes){updater.Start();exitPending=true;}}
        async Task Run(Func<CancellationToken,Task> action){
            // A call made while another action is active returns at once and does nothing. The
            // progress state is reset so the new action starts unthrottled and without a stale
            // stage.
            if(active!=null)return;lastStage=null;lastProgress=null;Interlocked.Exchange(ref progressTicks,0);active=new CancellationTokenSource();actions.ForEach(c=>c.Enabled=false);cancel.Enabled=true;bar.Visible=true;
            // A cancellation and an error both log the last reported stage. The finally always
            // clears active and restores the buttons. If an exit became pending, the form closes
            // after this handler returns.
            try{lastActivity=DateTime.UtcNow;Record("Операция начата");await action(active.Token);Record("Операция завершена успешно.");}
            catch(OperationCanceledException){if(lastProgress!=null)Record("Последний этап: "+lastProgress);Record("Отменено. Докачка и резервные копии сохранены.");}
            catch(Exception error){if(lastProgress!=null)Record("Последний этап: "+lastProgress);Record("Ошибка: "+error.Message);log.AppendText("Тип: "+error.GetType().Name+"; код: "+error.HResult+Environment.NewLine);}finally{active.Dispose();active=null;actions.ForEach(c=>c.Enabled=true);cancel.Enabled=false;bar.Visible=false;if(exitPending)BeginInvoke(new Action(Close));}
        }
    }
}
