/*
 * Subscribes to system, network, session and power events and to unhandled-exception events, and
 * writes one or more lines through vLog for each one raised. vSetupEnvironmentChangeLoggers
 * attaches the environment handlers; once objNetworkAddressChange is set, later calls return
 * without subscribing again. The address-change handler keeps aNicStatus, a snapshot of the
 * previous event's adapter lines, and logs only lines missing from it. The power-mode and global
 * exception handlers call vLogMasterFlushToDisk themselves instead of leaving buffered entries to
 * the background flusher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Windows.Forms;

namespace DalroMex
{
  public static partial class CTrace
  {
    #region Environment change logging

    /// <summary>
    /// Non-null once the environment handlers are attached; vSetupEnvironmentChangeLoggers tests it
    /// to decide whether to subscribe.
    /// </summary>
    private static CNetworkAddressChange objNetworkAddressChange = null;
    /// <summary>
    /// Adapter lines built by the previous address-change event, compared by exact text to pick
    /// which lines to log.
    /// </summary>
    private static List<String> aNicStatus = new List<string>();

    /*------------------------------------------------------------------------------------*\
      Function        : vSetupEnvironmentChangeLoggers()
      Description     : Log various events that indicate the processors running environment
                        might have changed.
    \*------------------------------------------------------------------------------------*/

    public static void vSetupEnvironmentChangeLoggers()
    {
      try
      {
        // Without this return, every extra call would add another subscription and each event
        // would be logged once per call.
        if ( objNetworkAddressChange != null )
          return;

        SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
        SystemEvents.DisplaySettingsChanging += new EventHandler(SystemEvents_DisplaySettingsChanging);
        SystemEvents.UserPreferenceChanged += new UserPreferenceChangedEventHandler(SystemEvents_UserPreferenceChanged);
        SystemEvents.TimeChanged += new EventHandler(SystemEvents_TimeChanged);
        NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
        SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
        // Assigned after the SystemEvents and NetworkChange subscriptions, so the guard above sees
        // it only once those lines have run.
        objNetworkAddressChange = new CNetworkAddressChange();
        objNetworkAddressChange.AddrChangedEvent += new EventHandler<EventArgs>(objNetworkAddressChange_AddrChangedEvent);
      }
      catch (Exception e)
      {
        vLog("CTrace::vSetupEnvironmentChangeLoggers() Exception " + e);
      }
    }

    private static void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
    {
      // Only lock and unlock are logged; every other switch reason is ignored.
      if ( e.Reason == SessionSwitchReason.SessionLock )
      {
        vLog("Desktop locked");
      }
      else if ( e.Reason == SessionSwitchReason.SessionUnlock )
      {
        vLog("Desktop unlocked");
      }
    }

    private static void objNetworkAddressChange_AddrChangedEvent(object sender, EventArgs e)
    {
      try
      {
        NetworkInterface[] aNic = NetworkInterface.GetAllNetworkInterfaces();

        // Rebuilt on each event and swapped in at the end, so the snapshot only ever holds the
        // adapters seen this time.
        List<string> status = new List<string>();
        foreach ( NetworkInterface nic in aNic )
        {

          // Lame filters...
          if ( nic.NetworkInterfaceType == NetworkInterfaceType.Loopback )
          {
            continue;
          }

          if ( nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel )
          {
            continue;
          }

          // Lowercased before the compare, so any casing of the prefix is skipped; the trailing
          // space is part of the prefix.
          if ( nic.Name.ToLower().StartsWith("vmware ") )
          {
            continue;
          }

          {
            // Adapters without IPv4 add no lines, so they drop out of the snapshot.
            if ( nic.Supports(NetworkInterfaceComponent.IPv4) )
            {
              IPInterfaceProperties props = nic.GetIPProperties();
              IPv4InterfaceProperties ipv4 = props.GetIPv4Properties();

              // One line per unicast address, IPv6 ones included; the DHCP flag always comes from
              // the adapter's IPv4 settings.
              foreach ( IPAddressInformation addr in props.UnicastAddresses )
              {
                string strInstanceStatus = "CTrace::objNetworkAddressChange_AddrChangedEvent() Adapter: " + nic.Name + " Status: " + nic.OperationalStatus + " Address: " + addr.Address + " DHCP: " + ipv4.IsDhcpEnabled;
                // The line holds status, address and DHCP, so a change in any of them makes new
                // text. Example: an adapter going Up to Down is logged, and going back to Up is
                // logged again because the snapshot then holds the Down line.
                if ( aNicStatus.Contains(strInstanceStatus) == false )
                {
                  vLog(strInstanceStatus);
                }

                status.Add(strInstanceStatus);
              }
            }
          }
        }

        // Replaced rather than merged, so an adapter that disappears and later returns is logged
        // as new.
        aNicStatus = status;
      }
      catch (Exception e2)
      {
        vLog("CTrace::objNetworkAddressChange_AddrChangedEvent() Exception " + e2);
      }
    }

    private static void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
    {
      try
      {
        vLog("CTrace::NetworkChange_NetworkAvailabilityChanged() IsAvailable: " + e.IsAvailable);
        bool isOnline = NetworkInterface.GetIsNetworkAvailable();
      }
      catch (Exception e2)
      {
        vLog("CTrace::SystemEvents_TimeChanged() Exception " + e2);
      }
    }

    private static void SystemEvents_TimeChanged(object sender, EventArgs e)
    {
      try
      {
        vLog("SystemEvents_TimeChanged() ");
      }
      catch (Exception e2)
      {
        vLog("CTrace::SystemEvents_TimeChanged() Exception " + e2);
      }
    }

    private static void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
      try
      {
        vLog("CTrace::SystemEvents_UserPreferenceChanged() ");
      }
      catch (Exception e2)
      {
        vLog("CTrace::SystemEvents_UserPreferenceChanged() Exception " + e2);
      }
    }

    private static void SystemEvents_DisplaySettingsChanging(object sender, EventArgs e)
    {
      try
      {
        vLog("CTrace::SystemEvents_DisplaySettingsChanging() ");
      }
      catch (Exception e2)
      {
        vLog("CTrace::SystemEvents_DisplaySettingsChanging() Exception " + e2);
      }
    }

    private static void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
      try
      {
        // e.Mode is Resume, Suspend or StatusChange; the line-power state below is read afresh
        // from SystemInformation.
        vLog("CTrace::SystemEvents_PowerModeChanged() Mode: " + e.Mode);

        // Unknown line status matches no case and adds nothing.
        switch ( SystemInformation.PowerStatus.PowerLineStatus )
        {
          case PowerLineStatus.Online:
            vLog("CTrace::SystemEvents_PowerModeChanged()      PowerLineStatus: Online");
            break;
          case PowerLineStatus.Offline:
            vLog("CTrace::SystemEvents_PowerModeChanged()      PowerLineStatus: Offline");

            // BatteryLifePercent is a fraction from 0 to 1; the cast truncates, so 0.579 gives 57.
            int batteryLife = (int)(SystemInformation.PowerStatus.BatteryLifePercent * 100); //in %
            vLog("CTrace::SystemEvents_PowerModeChanged() Battery Charge State: " + batteryLife);
            break;
        }

        // Writes the buffered entries now, so the lines above do not wait for the background
        // flusher's next pass.
        vLogMasterFlushToDisk();
      }
      catch (Exception e2)
      {
        vLog("CTrace::SystemEvents_PowerModeChanged() Exception " + e2);
      }
    }
    #endregion Environment change logging

    #region Global Exception

    /*------------------------------------------------------------------------------------*\
      Function        : vSetupGlobalExceptionLoggers()
      Description     : Add handler to log unhandled exceptions.
    \*------------------------------------------------------------------------------------*/

    public static void vSetupGlobalExceptionLoggers()
    {
      // Add the event handler for handling UI thread exceptions to the event.
      Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);

      // Add the event handler for handling non-UI thread exceptions to the event.
      AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
    }

    private static void vGlobalException(Exception exGlobal)
    {
      // Flushed at once: the process may be ending.
      vLog("Main::vGlobalException() " + exGlobal);
      vLogMasterFlushToDisk();
    }

    /// <summary>
    /// Logs unhandled exceptions raised on the UI thread.
    /// </summary> 
    static private void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
    {
      try
      {
        // Raised only for exceptions that Windows Forms catches on its message loop.
        vGlobalException(e.Exception);
      }
      catch (Exception e2)
      {
        // Logged to the buffer only; unlike vGlobalException, this path does not flush.
        vLog("Main::Application_ThreadException() Exception " + e2);
      }
    }

    /// <summary> 
    /// Logs unhandled exceptions raised on non-UI threads.
    /// </summary> 
    /// <remarks> 
    /// NOTE: This exception cannot be kept from terminating the application - it can only 
    /// log the event. 
    /// </remarks>
    static private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      try
      {
        // If a thrown object is not an Exception, the cast throws and the catch below logs that
        // error instead.
        vGlobalException((Exception)e.ExceptionObject);

      }
      catch (Exception e2)
      {
        vLog("Main::CurrentDomain_UnhandledException() Exception " + e2);
      }
    }

    #endregion Global Exception
  }
}
