/*
 * A WPF main window that shows or hides its tab groups according to the flags in
 * AppGlobal.appTypeGui, then drives two paths. The Home path loads sensor and rule configuration
 * folders and, while running, drains queued packets and processes rules. The Info/Config path
 * searches for devices, lets the user pick one, and connects to it. A 200 ms dispatcher timer,
 * started when the window loads, calls the per-mode tick handlers according to
 * AppGlobal.appTypeRun, which the start, stop and search buttons set. Callbacks from
 * InfCfgCommun.CmnMain arrive through delegates and go through the dispatcher before touching
 * controls or the bound device list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using HomeTech;

using System.IO;

using HomeCommun = HomeTech.HomeCommun;
using HomeTech.Sensors;
using HomeTech.Rules;
using System.Windows.Media;
using HomeTech.InfCfgCommun;
using InfCfgCommun = HomeTech.InfCfgCommun;
using System.Threading;
using HomeTech.Global;

namespace HomeTechWin
{
  /// <summary>
  /// Логика взаимодействия для MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window
  {
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so tick handlers can use controls and bound
    /// collections directly.
    /// </summary>
    private readonly DispatcherTimer timer = new DispatcherTimer {Interval = TimeSpan.FromMilliseconds(200)};
    
    public MainWindow()
    {
      InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      // Info and Config share the main, test and select tabs, so either flag shows them.
      tiMainH.Visibility = tiSetH.Visibility = tiTestH.Visibility = AppGlobal.appTypeGui.HasFlag(AppGlobal.EnAppType.Home) ? Visibility.Visible : Visibility.Collapsed;
      tiMainIC.Visibility = tiTestIC.Visibility = tiSelectIC.Visibility = (AppGlobal.appTypeGui.HasFlag(AppGlobal.EnAppType.Info) || AppGlobal.appTypeGui.HasFlag(AppGlobal.EnAppType.Config)) ? Visibility.Visible : Visibility.Collapsed;
      tiGuiI.Visibility = AppGlobal.appTypeGui.HasFlag(AppGlobal.EnAppType.Info) ? Visibility.Visible : Visibility.Collapsed;
      tiGuiC.Visibility = AppGlobal.appTypeGui.HasFlag(AppGlobal.EnAppType.Config) ? Visibility.Visible : Visibility.Collapsed;
      
      // Order matters here: when Home and Info or Config are both set, the second assignment wins
      // and Home's main tab ends up selected.
      if (AppGlobal.appTypeGui.HasFlag(AppGlobal.EnAppType.Info) || AppGlobal.appTypeGui.HasFlag(AppGlobal.EnAppType.Config)) { tcMain.SelectedItem = tiMainIC; }
      if (AppGlobal.appTypeGui.HasFlag(AppGlobal.EnAppType.Home)) { tcMain.SelectedItem = tiMainH; }
      
      // InfoAndConfigInit registers the communication callbacks, so this happens before any search
      // or connect button can be used.
      if (AppGlobal.appTypeGui.HasFlag(AppGlobal.EnAppType.Home)) { HomeInit(); }
      if (AppGlobal.appTypeGui.HasFlag(AppGlobal.EnAppType.Info) || AppGlobal.appTypeGui.HasFlag(AppGlobal.EnAppType.Config)) { InfoAndConfigInit(); }
      if (AppGlobal.appTypeGui.HasFlag(AppGlobal.EnAppType.Info)) { InfoInit(); }
      if (AppGlobal.appTypeGui.HasFlag(AppGlobal.EnAppType.Config)) { ConfigInit(); }
      
      // The timer is hooked up only after initialisation, so the first tick already sees loaded
      // configs and bound lists.
      timer.Tick += TimerOnTick;
      timer.Start();
    }
    
    protected override void OnClosed(EventArgs e)
    {
      base.OnClosed(e);
    }
    
    /// <summary>
    /// The check uses appTypeRun, not appTypeGui, so ticks do nothing while appTypeRun is None.
    /// When Info and Config are both set, the shared tick runs first, then each specific one.
    /// </summary>
    private void TimerOnTick(object sender, EventArgs e)
    {
      if (AppGlobal.appTypeRun.HasFlag(AppGlobal.EnAppType.Home)) { HomeTimerOnTick(); }
      if (AppGlobal.appTypeRun.HasFlag(AppGlobal.EnAppType.Info) || AppGlobal.appTypeRun.HasFlag(AppGlobal.EnAppType.Config)) { InfoAndConfigTimerOnTick(); }
      if (AppGlobal.appTypeRun.HasFlag(AppGlobal.EnAppType.Info)) { InfoTimerOnTick(); }
      if (AppGlobal.appTypeRun.HasFlag(AppGlobal.EnAppType.Config)) { ConfigTimerOnTick(); }
    }
    
    private void HomeInit()
    {
      HomeCommun.CmnMain.Init();
      lvDevicesH.ItemsSource = SensorsData.devicesOC;
      
      // Each configuration folder sits under the application's base directory and is loaded only
      // when its part flag is set in homeParts.
      if (AppGlobal.homeParts.HasFlag(AppGlobal.EnHomeParts.Sensors))
      {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConfigsSensors");
        SensorsData.LoadSensorsFiles(path);
      }
      
      if (AppGlobal.homeParts.HasFlag(AppGlobal.EnHomeParts.Rules))
      {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConfigsRules");
        RulesMain.LoadRuleFiles(path);
      }
    }

    /// <summary>
    /// One handler serves both Start and Stop, told apart by sender. For example, clicking Start
    /// disables bStartH and enables bStopH and bResetH, and clicking Stop reverses this.
    /// </summary>
    private void ButtonStartStopHOnClick(object sender, RoutedEventArgs e)
    {
      bStartH.IsEnabled = sender == bStopH;
      bStopH.IsEnabled = bResetH.IsEnabled = sender == bStartH;
      
      if (sender == bStartH) 
      {
        SensorsData.Reset();
            
        // This assigns Home instead of OR-ing it in, so any Info or Config run flags are dropped
        // and the timer runs only the Home tick.
        AppGlobal.appTypeRun = AppGlobal.EnAppType.Home;
        HomeCommun.CmnMain.Start();
      }
      if (sender == bStopH)  
      {
        HomeCommun.CmnMain.Stop(); 
        // This blocks the UI thread for 200 ms, one timer interval, after stopping and before
        // sensor data is cleared.
        Thread.Sleep(200);
        
        SensorsData.Reset();

        AppGlobal.appTypeRun = AppGlobal.EnAppType.None;
      }
    }
    
    private void ButtonResetHOnClick(object sender, RoutedEventArgs e)
    {
      SensorsData.Reset();
    }

    private void HomeTimerOnTick()
    {
      // Packets are taken from the queue before rules are processed, so each tick's rules run
      // after that tick's packets.
      PacketQueue.FromQueue();
      RulesProcess.Process();
    }

    private void ConfigInit()
    {
    }

    private void ConfigTimerOnTick()
    {
    }

    private void InfoInit()
    {
    }

    private void InfoTimerOnTick()
    {
    }

    private void InfoAndConfigInit()
    {
      lvBleFound.ItemsSource = CmnMain.devsFound;
      
      InfCfgCommun.CmnMain.OnCommunNew = OnCommunNew;
      InfCfgCommun.CmnMain.OnCommunState = OnCommunState;
      InfCfgCommun.CmnMain.OnCommunData = OnCommunData;
    }

    /// <summary>
    /// This toggles on appTypeRun. When it is None, a connect happens only if a device was
    /// selected, and the run flags are copied from the GUI flags. Otherwise the handler disconnects
    /// and clears appTypeRun.
    /// </summary>
    private void ButtonStartStopICOnClick(object sender, RoutedEventArgs e)
    {
      if (AppGlobal.appTypeRun == AppGlobal.EnAppType.None) 
      { 
        if (CmnBleConnect.selectDevInfo != null)
        {
          AppGlobal.appTypeRun = AppGlobal.EnAppType.None;
          if (AppGlobal.appTypeGui.HasFlag(AppGlobal.EnAppType.Info))   { AppGlobal.appTypeRun |= AppGlobal.EnAppType.Info;   }
          if (AppGlobal.appTypeGui.HasFlag(AppGlobal.EnAppType.Config)) { AppGlobal.appTypeRun |= AppGlobal.EnAppType.Config; }
          CmnMain.Connect();
        }
      }
      else if (AppGlobal.appTypeRun != AppGlobal.EnAppType.None) 
      { 
        CmnMain.DisConnect(); 
        AppGlobal.appTypeRun = AppGlobal.EnAppType.None;
      }
    }
    
    private void ButtonResetICOnClick(object sender, RoutedEventArgs e)
    {
      
    }
    
    /// <summary>
    /// Search shares appTypeRun with connect. If a connection is running, this handler calls
    /// SearchStop and clears appTypeRun instead of starting a search. Selecting is disabled while a
    /// search runs.
    /// </summary>
    private void ButtonSearchICOnClick(object sender, RoutedEventArgs e)
    {
      if (AppGlobal.appTypeRun == AppGlobal.EnAppType.None) 
      { 
        AppGlobal.appTypeRun = AppGlobal.EnAppType.None;
        if (AppGlobal.appTypeGui.HasFlag(AppGlobal.EnAppType.Info))   { AppGlobal.appTypeRun |= AppGlobal.EnAppType.Info;   }
        if (AppGlobal.appTypeGui.HasFlag(AppGlobal.EnAppType.Config)) { AppGlobal.appTypeRun |= AppGlobal.EnAppType.Config; }
        bSearchIC.Content = "Stop"; 
        CmnMain.SearchStart(); 
        bSelectIC.IsEnabled = false; 
      }  
      else if (AppGlobal.appTypeRun != AppGlobal.EnAppType.None) 
      {  
        AppGlobal.appTypeRun = AppGlobal.EnAppType.None;
        bSearchIC.Content = "Start"; 
        CmnMain.SearchStop(); 
        bSelectIC.IsEnabled = true; 
      }
    }
    
    private void OnCommunNew(DeviceInfo devInfo)
    {
      // Invoke performs the add on the UI thread, because devsFound is the list bound to
      // lvBleFound.
      Application.Current.Dispatcher.Invoke(new Action(() => { InfCfgCommun.CmnMain.devsFound.Add(devInfo); }));
    }

    private void ButtonSelectICOnClick(object sender, RoutedEventArgs e)
    {
      // If nothing is selected, the handler returns and the earlier selection is kept. The stored
      // device is what the connect button requires.
      DeviceInfo selectDevice = (DeviceInfo)lvBleFound.SelectedItem;
      if (selectDevice == null) { return; }
      lMainIC.Content = selectDevice.Name + " / " + selectDevice.Address + " / " + selectDevice.SerNum;
      CmnBleConnect.selectDevInfo = selectDevice;
    }
    
    private async void OnCommunState(ConstsCommun.EnCommunState state)
    {
      // The Connect and DisConnect branches only update the indicator and buttons, through the
      // dispatcher. DevReady starts a read of the base device info.
      if (state == ConstsCommun.EnCommunState.Connect)
      { 
        Application.Current.Dispatcher.Invoke(new Action(() => { rMainICState.Fill = Brushes.LightGreen; bConnectIC.IsEnabled = false;    bDisConnectIC.IsEnabled = bResetIC.IsEnabled = true;  }));
      }
      if (state == ConstsCommun.EnCommunState.DisConnect)
      { 
        Application.Current.Dispatcher.Invoke(new Action(() => { rMainICState.Fill = Brushes.LightGray; bConnectIC.IsEnabled = true;  bDisConnectIC.IsEnabled = bResetIC.IsEnabled = false; }));
      }
      if (state == ConstsCommun.EnCommunState.DevReady)
      {
        await CmnMain.ReadData(ConstsCommun.EnCommunData.DevInfoBase);
      }
    }

    public void OnCommunData(ConstsCommun.EnCommunData type, byte[] data)
    {
      // Only the first byte is shown, as two hex digits, so data needs at least one byte. For
      // example, 10 gives "Value = 0A". The type argument is not used.
      Application.Current.Dispatcher.Invoke(new Action(() => { lGuiICValueI.Content = lGuiICValueC.Content = "Value = " + data[0].ToString("X2"); }));
    }

    private async void ButtonSendTestICOnClick(object sender, RoutedEventArgs e)
    {
      await CmnMain.SendRequestToData(ConstsCommun.EnCommunData.InfoItems);
    }
    
    private void InfoAndConfigTimerOnTick()
    {
    }
  }
}
