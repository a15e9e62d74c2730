using H.NotifyIcon;
using VelroLor.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Forms;

namespace VelroLor
{
    /// <summary>
    /// This static class is the decision tree for every feature we wish to add. should you need to find out
    /// what is the right behviour for each state, this is the place to look at.
    /// </summary>
    public static class States
    {
        static Dictionary<TrayState, Icon> stateTable;
        static readonly Dictionary<TrayState, string> connectivityFlags;
        static readonly Dictionary<TrayState, string> healthFlags;
        static readonly Dictionary<TrayState, string> baseStatuses;

        private static Icon readIcon(string name)
        {
            // The resource icon is rescaled to the system small icon size so it fits the tray
            // slot.
            return new Icon((Icon)Resources.ResourceManager.GetObject(name), SystemInformation.SmallIconSize);
        }

        static States()
        {            
            connectivityFlags = new Dictionary<TrayState, string>();
            connectivityFlags.Add(TrayState.OnlineFlag,"online");
            connectivityFlags.Add(TrayState.OfflineFlag,"offline");

            healthFlags = new Dictionary<TrayState, string>();
            healthFlags.Add(TrayState.HealthyFlag,"healthy"); 
            healthFlags.Add(TrayState.InfectedFlag,"infected");

            baseStatuses = new Dictionary<TrayState, string>();
            baseStatuses.Add(TrayState.Running,"running");
            baseStatuses.Add(TrayState.AttentionRequired,"warn");
            baseStatuses.Add(TrayState.Quarantined,"dc");

            stateTable = new Dictionary<TrayState, Icon>();
            // This is the fallback icon used by GetIconForState for any state that is not among
            // the 12 built combinations.
            stateTable[TrayState.Unknown] = readIcon("offline_healthy_running");

            foreach (var conn in connectivityFlags)
            {
                foreach (var health in healthFlags)
                {
                    foreach (var baseStatus in baseStatuses)
                    {
                        // The key is one connectivity flag, one health flag and one core state
                        // combined. This makes 2 x 2 x 3 = 12 icons, each loaded from a resource
                        // named "connectivity_health_status", such as "online_infected_warn".
                        stateTable[conn.Key | health.Key | baseStatus.Key] = 
                            readIcon(conn.Value+"_"+health.Value+"_"+baseStatus.Value);
                    }
                }
            }
        }

        public static Icon GetIconForState(TrayState state)
        {
            // A state carrying any extra flag, or lacking a connectivity or health flag, has no
            // exact key and gets the Unknown icon.
            if (!stateTable.ContainsKey(state))
            {
                state = TrayState.Unknown;
            }

            return stateTable[state];
        }

        /// <summary>
        /// returns the string that we wish to display to the user in the notify balloon
        /// based on the state of the tray.
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        public static string GetUserStringForState(TrayState state)
        {            
            string sRet = System.Windows.Application.Current.Resources["GARVOTO_BRAND"] as string;
            // AttentionRequired replaces the brand text. The connectivity, infection and
            // quarantine parts below are appended after whichever base text was chosen.
            if (state.GetPureState() ==  TrayState.AttentionRequired)
            {
                sRet = System.Windows.Application.Current.Resources["TRAY_ATTENTION_REQUIRED"] as string;            
            }
            // Offline is checked first and has its own infected wording. When online and healthy,
            // nothing is appended and only the base text remains.
            if (state.HasFlag(TrayState.OfflineFlag))
            {
                if (state.HasFlag(TrayState.InfectedFlag)){
                    sRet += " " + System.Windows.Application.Current.Resources["TRAY_STATUS_OFFLINE_INFECTED"];
                }else{
                    sRet += " " + System.Windows.Application.Current.Resources["TRAY_STATUS_OFFLINE"];
                }
            }else
            {
                if (state.HasFlag(TrayState.InfectedFlag)){
                    sRet += " " + System.Windows.Application.Current.Resources["TRAY_STATUS_INFECTED"];
                }                
            }

            // The quarantine addendum comes last and is added on top of any offline or infected
            // text.
            if (state.GetPureState() == TrayState.Quarantined)
            {
                sRet += " " + System.Windows.Application.Current.Resources["TRAY_STATUS_ADDENDUM_DISCONNECTED_FROM_NETWORK"];                   
            }

            return sRet;
        }
        
        /// <summary>
        /// TrayState might contain flags that do not directly indicate what is the core state of the tray.
        /// For example, a tray that is running, might also be displaying a notification, so its statu has both 'Running' and 'Notifying'
        /// flags set. GetPureState returns only the core state, zereoing out the flags.
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        public static TrayState GetPureState(this TrayState state)
        {
            // The core state lives in the low byte and flags live in the higher bits, so
            // truncating to byte drops every flag. For example, Running combined with OnlineFlag
            // and InfectedFlag comes back as plain Running.
            return (TrayState)((byte)state);
        }
        
        /// <summary>
        /// AddFlag returns an existing state with a flag added
        /// </summary>
        /// <param name="state">original state</param>
        /// <param name="flag">flag to add to the original state.
        /// the function will comlpain if the flag holds any value. 
        /// for example, calling AddFlag(2,2) will throw an exception as 2 is not a flag to be added
        /// </param>
        /// <returns>the state with the flag set</returns>
        public static TrayState AddFlag(this TrayState state, TrayState flag)
        {
            // The flag argument must have a zero low byte. Any core-state bits in it are rejected
            // before combining.
            if (flag.GetPureState() != TrayState.Unknown)
            {
                throw new ArgumentOutOfRangeException("Given flag contains a value");
            }

            return state | flag;
        }

        /// <summary>
        /// RemoveFlag returns an existing state with a flag removed
        /// </summary>
        /// <param name="state">original state</param>
        /// <param name="flag">flag to remove from the original state.
        /// the function will comlpain if the flag holds any value. 
        /// for example, calling RemoveFlag(2,2) will throw an exception as 2 is not a flag
        /// </param>
        /// <returns>the state with the flag cleared</returns>
        public static TrayState RemoveFlag(this TrayState state, TrayState flag)
        {
            // This is the same check as AddFlag: only bits above the low byte may be passed as a
            // flag.
            if (flag.GetPureState() != TrayState.Unknown)
            {
                throw new ArgumentOutOfRangeException("Given flag contains a value");
            }

            return state & ~flag;
        }
    }
}
