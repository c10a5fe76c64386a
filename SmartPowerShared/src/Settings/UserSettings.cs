using System;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Resources;
using SmartPower.Shared.Interoperability;
using Microsoft.Win32;

namespace SmartPower.Shared.Settings {
    /// <summary>
    /// Manages the loading and saving of SmartPower service settings.
    /// </summary>
    public class UserSettings {

        /// <summary>
        /// Occurs when there was a problem with the loading of settings from Group Policy or disk. The service won't be able to load until this event is handled, and an exception will be raised.
        /// </summary>
        public event EventHandler<LoadErrorArgs> LoadError = delegate {};

        /// <summary>
        /// Gets or sets whether the service is enabled (monitoring for inactivity).
        /// </summary>
        public bool Enabled {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the power state the service should set when an inactive state has been reached.
        /// </summary>
        public TargetPowerStates TargetPowerState {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the amount of time, in seconds, after achieving an inactive state before setting the target power state.
        /// </summary>
        public int GraceTime {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether debug logging is enabled.
        /// </summary>
        public bool Debug {
            get;
            set;
        }

        /// <summary>
        /// Gets a list of service names that should be stopped before setting target power state and started on resume.
        /// </summary>
        public List<String> StopStartServices {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether the service is allowed to auto-reload this particular settings file from disk when a change is detected.
        /// </summary>
        public bool AutoReloadSettings {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the command to run after system resumes from a power state set by SmartPower service.
        /// </summary>
        public String RunAfterResume {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether SmartPower will keep the system running if the current time falls inside a predefined schedule.
        /// </summary>
        public bool StayOnForSchedules {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether SmartPower will keep the system running when users are detected.
        /// </summary>
        public bool StayOnForUsers {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether SmartPower will keep the system running when client computers are connected.
        /// </summary>
        public bool StayOnForClients {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether SmartPower will keep the system running when the monitored network interface is in use.
        /// </summary>
        public bool StayOnForNetwork {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether SmartPower will keep the system running when the monitored processes are running.
        /// </summary>
        public bool StayOnForProcesses {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether SmartPower will keep the system running when the CPU is busy.
        /// </summary>
        public bool StayOnForCpu {
            get;
            set;
        }

        /// <summary>
        /// Gets the list of schedules.
        /// </summary>
        public List<Schedule> Schedules {
            get;
            private set;
        }

        /// <summary>
        /// Gets the list of client names and IP addresses.
        /// </summary>
        public List<string> Clients {
            get;
            private set;
        }

        /// <summary>
        /// Gets the list of process names to monitor.
        /// </summary>
        public List<String> Processes {
            get;
            private set;
        }

        /// <summary>
        /// Gets the list of network interfaces to monitor.
        /// </summary>
        public List<NetworkInterface> NetworkInterfaces {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the minimum CPU usage to trigger SmartPower not to sleep.
        /// </summary>
        public int CpuUsageMinimum {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets how many minutes after a keyboard or mouse input to consider a user idle.
        /// </summary>
        public int UserIdleTimeout {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether SmartPower will keep the system running when any process or service is making a "display required" power request (such as a default PowerPoint viewing) 
        /// </summary>
        public bool StayOnForPowerRequestDisplayPower {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether SmartPower will keep the system running when any process or service is making a "system required" power request (such as a video playing in VLC player)
        /// </summary>
        public bool StayOnForPowerRequestSystemPower {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether SmartPower will keep the system running when any process or service is making a "away mode" power request (such as a Windows Media Center DVR-MS recording)
        /// </summary>
        public bool StayOnForPowerRequestAwayMode {
            get;
            set;
        }

        /// <summary>
        /// Returns the settings source of the currently loaded settings.
        /// </summary>
        public SettingsSource SettingsSource {
            get;
            private set;
        }

        /// <summary>
        /// Initializes the UserSettings object with default settings until LoadSettings() is called.
        /// </summary>
        public UserSettings() {

            SetDefaults();

            // set initial settings source
            SettingsSource = SmartPower.Shared.Settings.SettingsSource.Defaults;

        }

        /// <summary>
        /// Loads settings from Group Policy machine registry keys or configuration XML file, preferring Group Policy.
        /// </summary>
        public void LoadSettings() {

            // Either loader may already have cleared and partly filled the settings. An exception
            // therefore falls through to the defaults below.
            try {

                // Group Policy takes precedence. The file is read only when policy does not apply
                // or its first priority is invalid.
                if (LoadSettingsFromGroupPolicy()) {
                    SettingsSource = SmartPower.Shared.Settings.SettingsSource.GroupPolicy;
                    return;
                }

                if (LoadSettingsFromDisk()) {
                    SettingsSource = SmartPower.Shared.Settings.SettingsSource.File;
                    return;
                }

            }
            catch { //settings may be partially loaded if exception is thrown. restore defaults

            }

            // restore defaults
            SetDefaults();
            SettingsSource = SmartPower.Shared.Settings.SettingsSource.Defaults;

        }

        /// <summary>
        /// Load settings from Group Policy machine registry keys.
        /// </summary>
        private bool LoadSettingsFromGroupPolicy() {

            // check for existance of service policy key
            RegistryKey policyKey = Registry.LocalMachine.OpenSubKey(@"Software\Policies\Quaroria Software\SmartPower");

            // A missing policy key means policy does not apply, and loading falls through to the
            // file.
            if (policyKey == null) return false;

            // check ConfigureWithGroupPolicy = 1

            bool gpConfigure = GetBoolFromRegistry(policyKey, "ConfigureWithGroupPolicy");
            // A missing or zero ConfigureWithGroupPolicy also falls through, so the key's mere
            // existence does not override the file.
            if (gpConfigure == false) return false;

            // begin parsing

            string[] validTriggerValues = new string[] { "Suspend", "Hibernate", "Shutdown" };
            // Priority 1 may not be Disable.
            string[] validPriorityValues = new string[] { "Suspend", "Hibernate", "Shutdown", "Disable" };
            // Priority 3 allows only Shutdown or Disable, neither of which needs a capability
            // check, so the chain always resolves by this step.
            string[] validPriority3Values = new string[] { "Shutdown", "Disable" };

            string triggerPriority1 = (string)policyKey.GetValue("TargetPowerStatePriority1");
            // Rejecting priority 1 happens before ClearSettings, so the current values stay
            // untouched while LoadSettings tries the file.
            if (triggerPriority1 == null || !validTriggerValues.Contains(triggerPriority1)) {
                LoadError(this, new LoadErrorArgs("TargetPowerStatePriority1 missing or contains invalid value."));
                return false;
            }

            // clear any current settings
            ClearSettings();

            // A missing priority 2 or 3 reads as Disable.
            string triggerPriority2 = (string)policyKey.GetValue("TargetPowerStatePriority2", "Disable");
            string triggerPriority3 = (string)policyKey.GetValue("TargetPowerStatePriority3", "Disable");

            if (!validPriorityValues.Contains(triggerPriority2)) {
                LoadError(this, new LoadErrorArgs("TargetPowerStatePriority2 has invalid value. Defaulting to \"Disable\"."));
                triggerPriority2 = "Disable";
            }

            if (!validPriority3Values.Contains(triggerPriority3)) {
                LoadError(this, new LoadErrorArgs("TargetPowerStatePriority3 has invalid value. Defaulting to \"Disable\"."));
                triggerPriority3 = "Disable";
            }

            // parse in order until a target power state resolves

            bool targetPowerStateSet = false;

            // Suspend and Hibernate resolve only when the power API reports them available.
            // Otherwise the next priority is tried.
            switch (triggerPriority1) {
                case "Suspend":
                    if (Interop.IsSuspendAllowed()) {
                        TargetPowerState = TargetPowerStates.Suspend;
                        targetPowerStateSet = true;
                    }
                    break;
                case "Hibernate":
                    if (Interop.IsHibernateAllowed()) {
                        TargetPowerState = TargetPowerStates.Hibernate;
                        targetPowerStateSet = true;
                    }
                    break;
                case "Shutdown":
                    TargetPowerState = TargetPowerStates.Shutdown;
                    targetPowerStateSet = true;
                    break;
                default:
                    break;
            }

            if (!targetPowerStateSet) {
                switch (triggerPriority2) {
                    case "Suspend":
                        if (Interop.IsSuspendAllowed()) {
                            TargetPowerState = TargetPowerStates.Suspend;
                            targetPowerStateSet = true;
                        }
                        break;
                    case "Hibernate":
                        if (Interop.IsHibernateAllowed()) {
                            TargetPowerState = TargetPowerStates.Hibernate;
                            targetPowerStateSet = true;
                        }
                        break;
                    case "Shutdown":
                        TargetPowerState = TargetPowerStates.Shutdown;
                        targetPowerStateSet = true;
                        break;
                    // Disable resolves the chain by turning monitoring off. The target state is
                    // set only so that it has a value.
                    case "Disable":
                        TargetPowerState = TargetPowerStates.Shutdown;
                        Enabled = false;
                        targetPowerStateSet = true;
                        break;
                    default:
                        break;
                }
            }

            // Example: with priorities Hibernate, Suspend, Disable on a machine allowing neither,
            // Enabled becomes false. Because priority 3 always resolves, ClearSettings' Hibernate
            // never survives to here.
            if (!targetPowerStateSet) {
                switch (triggerPriority3) {
                    case "Shutdown":
                        TargetPowerState = TargetPowerStates.Shutdown;
                        targetPowerStateSet = true;
                        break;
                    case "Disable":
                        TargetPowerState = TargetPowerStates.Shutdown;
                        Enabled = false;
                        targetPowerStateSet = true;
                        break;
                    default:
                        break;
                }
            }

            // grace time

            int? graceTime = GetIntFromRegistry(policyKey, "GraceTime", 3, 60);

            // A value that is out of range (3 to 60) or not a DWORD is reported and ignored, so
            // the 5 from ClearSettings stays.
            if (graceTime != null) {
                this.GraceTime = (int)graceTime;
            }

            // schedule(s)

            for (int i = 1; i <= 20; i++) {

                // check for the existence of required schedule settings

                Schedule schedule = GetScheduleFromRegistry(policyKey, i);
                // Schedules 1 to 20 are read independently, so gaps in the numbering are allowed
                // and invalid ones are skipped.
                if (schedule != null) {
                    this.Schedules.Add(schedule);
                }

            }

            // The rule is on exactly when at least one valid schedule was read. There is no
            // separate policy switch.
            StayOnForSchedules = Schedules.Count > 0;

            // users

            int? stayOnForUsersIdleTimeout = GetIntFromRegistry(policyKey, "StayOnForActiveUsers", 1, 1440);

            // A single value acts as both switch and timeout. Any valid value from 1 to 1440
            // minutes enables the users rule.
            if (stayOnForUsersIdleTimeout != null) {
                StayOnForUsers = true;
                UserIdleTimeout = (int)stayOnForUsersIdleTimeout;
            }

            // clients

            string clientString = GetStringFromRegistry(policyKey, "StayOnForDevices");

            if (clientString != null) {
                string[] clientArray = clientString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string client in clientArray) {
                    string clientTrimmed = client.Trim();
                    if (clientTrimmed.Length > 0) {
                        this.Clients.Add(clientTrimmed);
                    }
                }

                // The clients rule turns on only if at least one name survived trimming.
                StayOnForClients = this.Clients.Count > 0;
            }

            // network

            int? stayOnForNetworkUsageMinimum = GetIntFromRegistry(policyKey, "StayOnForNetwork", 0, 65536);

            // One policy threshold, 0 to 65536 B/sec, is applied to every instance the counter
            // category lists, and all of them are enabled.
            if (stayOnForNetworkUsageMinimum != null) {
                try {
                    // add all available network interfaces

                    foreach (string networkInterface in Utility.GetNetworkInterfaceInstanceNames()) {
                        NetworkInterfaces.Add(new NetworkInterface(true, networkInterface, (int)stayOnForNetworkUsageMinimum));
                    }

                    StayOnForNetwork = NetworkInterfaces.Count > 0;

                }
                catch {
                    // The network rule stays off and the rest of the policy still loads.
                    LoadError(this, new LoadErrorArgs("Couldn't get network interface instance names. Performance counters may be corrupt."));
                }
            }

            // cpu

            int? cpuUsageMinimum = GetIntFromRegistry(policyKey, "StayOnForCpu", 0, 99);

            // The range stops at 99 because the average must be strictly above the minimum to
            // count.
            if (cpuUsageMinimum != null) {
                this.StayOnForCpu = true;
                this.CpuUsageMinimum = (int)cpuUsageMinimum;
            }

            // processes

            string processNameString = GetStringFromRegistry(policyKey, "StayOnForProcesses");

            if (processNameString != null) {
                string[] processNameStringArray = processNameString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string processName in processNameStringArray) {
                    string processNameTrimmed = processName.Trim();
                    if (processNameTrimmed.Length > 0) {
                        this.Processes.Add(processNameTrimmed);
                    }
                }

                // The processes rule is on only if at least one name remains.
                StayOnForProcesses = this.Processes.Count > 0;
            }

            // stay on for power requests

            StayOnForPowerRequestSystemPower = GetBoolFromRegistry(policyKey, "StayOnForPowerRequestSystemPower");
            StayOnForPowerRequestDisplayPower = GetBoolFromRegistry(policyKey, "StayOnForPowerRequestDisplayPower");
            StayOnForPowerRequestAwayMode = GetBoolFromRegistry(policyKey, "StayOnForPowerRequestAwayMode");

            // stop & start services

            string stopStartServicesString = GetStringFromRegistry(policyKey, "StopStartServices");

            if (stopStartServicesString != null) {
                string[] serviceList = stopStartServicesString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string service in serviceList) {
                    string serviceTrimmed = service.Trim();
                    if (serviceTrimmed.Length > 0) {
                        this.StopStartServices.Add(serviceTrimmed);
                    }
                }

                StayOnForProcesses = this.Processes.Count > 0;
            }

            // run program after resume

            string runAfterResumeString = GetStringFromRegistry(policyKey, "RunAfterResume");

            // An absent value leaves the empty string set by ClearSettings.
            if (runAfterResumeString != null) {
                this.RunAfterResume = runAfterResumeString;
            }

            // debug

            Debug = GetBoolFromRegistry(policyKey, "WriteDebugLog");

            // Counts as success even if individual values were rejected through LoadError along
            // the way.
            return true; // Group Policy parsed successfully

        }

        /// <summary>
        /// Load settings from Configuration.xml file on disk.
        /// </summary>
        private bool LoadSettingsFromDisk() {

            // Same path as GetLastModifiedDateFromDisk and SaveSettingsToDisk. All three must
            // agree.
            string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"SmartPower\Configuration.xml");

            // check for existance of configuration file

            if (File.Exists(filePath) == false) return false;

            // clear any current settings
            ClearSettings();

            // begin parsing 

            try {

                XmlDocument doc = new XmlDocument();
                // Without a resolver, DTDs or external entities referenced by the file are not
                // fetched.
                doc.XmlResolver = null;
                doc.LoadXml(File.ReadAllText(filePath)); // read through File: Mono's XmlDocument.Load(path) turns the backslash into a folder

                // enabled
                XmlNode SmartPowerNode = doc.SelectSingleNode("/smartpower");
                // A missing attribute returns "" and Boolean.Parse throws. A missing element gives
                // a null node that throws in GetXmlAttribute. Either way the whole load returns
                // false.
                Enabled = Boolean.Parse(GetXmlAttribute(SmartPowerNode, "enabled"));

                // target power state
                TargetPowerState = (TargetPowerStates)Enum.Parse(typeof(TargetPowerStates), GetXmlAttribute(SmartPowerNode, "target-power-state"));

                // grace time
                GraceTime = Int32.Parse(GetXmlAttribute(SmartPowerNode, "grace-time"));
                // Raised to the same minimum of 3 that policy enforces. No upper limit is applied
                // here.
                if (GraceTime < 3) GraceTime = 3;

                // debug logging
                Debug = Boolean.Parse(GetXmlAttribute(SmartPowerNode, "debug"));

                // service auto-reload
                AutoReloadSettings = Boolean.Parse(GetXmlAttribute(SmartPowerNode, "auto-reload-settings", "false"));

				// run program after resume from power save state
                RunAfterResume = GetXmlAttribute(SmartPowerNode, "run-after-resume", "");
				
                // scheduling
                XmlNode schedulesNode = SmartPowerNode.SelectSingleNode("schedules");
                // The schedules element and its enabled attribute are required.
                StayOnForSchedules = Boolean.Parse(GetXmlAttribute(schedulesNode, "enabled"));

                foreach (XmlNode scheduleNode in schedulesNode.SelectNodes("schedule")) {

                    // days is the integer of the DaysOfWeek flags as SaveSettingsToDisk writes it.
                    // The times must be exactly "HH:mm", and set-by is optional.
                    Schedule schedule = new Schedule(
                        (Schedule.DaysOfWeek)int.Parse(GetXmlAttribute(scheduleNode, "days")),
                        new Time(GetXmlAttribute(scheduleNode, "start-time")),
                        new Time(GetXmlAttribute(scheduleNode, "end-time")),
                        Boolean.Parse(GetXmlAttribute(scheduleNode, "wake-up")),
                        GetXmlAttribute(scheduleNode, "set-by", "SmartPower")
                    );

                    Schedules.Add(schedule);

                }

                // users
                XmlNode stayOnForUsersNode = SmartPowerNode.SelectSingleNode("users");

                if (stayOnForUsersNode != null) {
                    StayOnForUsers = Boolean.Parse(GetXmlAttribute(stayOnForUsersNode, "enabled"));
                    UserIdleTimeout = Int32.Parse(GetXmlAttribute(stayOnForUsersNode, "idle-timeout"));
                }
                else { // default to on for backwards compatibility with SmartPower 1.3 and earlier
                    StayOnForUsers = true;
                    UserIdleTimeout = 30;
                }

                // clients
                XmlNode stayOnForClientsNode = SmartPowerNode.SelectSingleNode("clients");
                // The clients element is required. Names are taken as written, without the
                // trimming the policy path applies.
                StayOnForClients = Boolean.Parse(GetXmlAttribute(stayOnForClientsNode, "enabled"));

                foreach (XmlNode clientNode in stayOnForClientsNode.SelectNodes("client")) {
                    Clients.Add(clientNode.InnerText);
                }

                // network
                XmlNode stayOnForNetwork = SmartPowerNode.SelectSingleNode("network");
                StayOnForNetwork = Boolean.Parse(GetXmlAttribute(stayOnForNetwork, "enabled"));

                // fallback for SmartPower 1.3 and earlier with one adaptor
                if (stayOnForNetwork.Attributes["adaptor"] != null) {

                    // The single-adaptor form is always enabled and uses usage-minimum as its
                    // threshold.
                    NetworkInterfaces.Add(new NetworkInterface(
                        true,
                        GetXmlAttribute(stayOnForNetwork, "adaptor"),
                        Int32.Parse(GetXmlAttribute(stayOnForNetwork, "usage-minimum"))
                    ));

                }
                else {

                    foreach (XmlNode interfaceNode in stayOnForNetwork.SelectNodes("interface")) {

                        // The interface name is the element text. The enabled and threshold
                        // attributes are required.
                        NetworkInterfaces.Add(new NetworkInterface(
                            Boolean.Parse(GetXmlAttribute(interfaceNode, "enabled")),
                            interfaceNode.InnerText,
                            Int32.Parse(GetXmlAttribute(interfaceNode, "threshold"))
                        ));

                    }

                }

                // cpu
                XmlNode stayOnForCpu = SmartPowerNode.SelectSingleNode("cpu");
                StayOnForCpu = Boolean.Parse(GetXmlAttribute(stayOnForCpu, "enabled"));
                // usage-minimum is required even when the cpu rule is disabled.
                CpuUsageMinimum = Int32.Parse(GetXmlAttribute(stayOnForCpu, "usage-minimum"));

                // processes
                XmlNode stayOnForProcessesNode = SmartPowerNode.SelectSingleNode("processes");
                StayOnForProcesses = Boolean.Parse(GetXmlAttribute(stayOnForProcessesNode, "enabled"));

                foreach (XmlNode node in stayOnForProcessesNode.SelectNodes("process")) {
                    Processes.Add(node.InnerText);
                }

                // stay on for power request
                XmlNode stayOnForPowerRequestNode = SmartPowerNode.SelectSingleNode("power-request");

                if (stayOnForPowerRequestNode != null) { // for backwards compatibility with SmartPower 1.3 and earlier
                    StayOnForPowerRequestDisplayPower = Boolean.Parse(GetXmlAttribute(stayOnForPowerRequestNode, "display-power"));
                    StayOnForPowerRequestSystemPower = Boolean.Parse(GetXmlAttribute(stayOnForPowerRequestNode, "system-power"));
                    StayOnForPowerRequestAwayMode = Boolean.Parse(GetXmlAttribute(stayOnForPowerRequestNode, "away-mode"));
                }

                XmlNode stopStartServices = SmartPowerNode.SelectSingleNode("stop-start-services");

                // stop start services
                if (stopStartServices != null) // for backwards compatibility with versions without stop-start-services
                foreach (XmlNode serviceNode in stopStartServices.SelectNodes("service"))
                {
                    StopStartServices.Add(serviceNode.InnerText);
                }

            }
            catch (Exception) { // exception occurred while processeing XML; restore defaults and cancel
                // The settings were already cleared and may be partly filled. LoadSettings
                // restores the defaults on false.
                return false;
            }

            return true;

        }

        /// <summary>
        /// Saves settings to disk.
        /// </summary>
        public bool SaveSettingsToDisk() {

            // If the folder cannot be created, doc.Save throws and the method returns false.
            CreateProgramDataFolder();

            string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"SmartPower\Configuration.xml");

            try {

                // build document

                XmlDocument doc = new XmlDocument();
                doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, null));

                // smartpower
                XmlElement SmartPowerElement = doc.CreateElement("smartpower");
                // bool.ToString writes "True"/"False", which Boolean.Parse reads back.
                SmartPowerElement.SetAttribute("enabled", Enabled.ToString());
                SmartPowerElement.SetAttribute("target-power-state", TargetPowerState.ToString());
                SmartPowerElement.SetAttribute("grace-time", GraceTime.ToString());
                SmartPowerElement.SetAttribute("debug", Debug.ToString());
                SmartPowerElement.SetAttribute("auto-reload-settings", AutoReloadSettings.ToString());
				SmartPowerElement.SetAttribute("run-after-resume", RunAfterResume);
                doc.AppendChild(SmartPowerElement);

                // schedule
                XmlElement schedulesElement = doc.CreateElement("schedules");
                schedulesElement.SetAttribute("enabled", StayOnForSchedules.ToString());
                SmartPowerElement.AppendChild(schedulesElement);

                foreach (Schedule schedule in Schedules) {
                    XmlElement scheduleElement = doc.CreateElement("schedule");
                    // Saved as the integer flags value, which LoadSettingsFromDisk casts straight
                    // back.
                    scheduleElement.SetAttribute("days", ((int)schedule.Days).ToString());
                    // Time.ToString gives the "HH:mm" form that Time(string) requires.
                    scheduleElement.SetAttribute("start-time", schedule.StartTime.ToString());
                    scheduleElement.SetAttribute("end-time", schedule.EndTime.ToString());
                    scheduleElement.SetAttribute("wake-up", schedule.WakeUp.ToString());
                    scheduleElement.SetAttribute("set-by", schedule.SetBy);
                    schedulesElement.AppendChild(scheduleElement);
                }

                // users
                XmlElement usersElement = doc.CreateElement("users");
                usersElement.SetAttribute("enabled", StayOnForUsers.ToString());
                usersElement.SetAttribute("idle-timeout", UserIdleTimeout.ToString());
                SmartPowerElement.AppendChild(usersElement);

                // client
                XmlElement clientsElement = doc.CreateElement("clients");
                clientsElement.SetAttribute("enabled", StayOnForClients.ToString());
                SmartPowerElement.AppendChild(clientsElement);

                foreach (string client in Clients) {
                    XmlElement clientElement = doc.CreateElement("client");
                    clientElement.InnerText = client;
                    clientsElement.AppendChild(clientElement);
                }

                // network
                XmlElement networkElement = doc.CreateElement("network");
                networkElement.SetAttribute("enabled", StayOnForNetwork.ToString());
                SmartPowerElement.AppendChild(networkElement);

                // Always writes the per-interface form, never the single adaptor attribute.
                foreach (NetworkInterface networkInterface in NetworkInterfaces) {
                    XmlElement interfaceElement = doc.CreateElement("interface");
                    interfaceElement.SetAttribute("enabled", networkInterface.Enabled.ToString());
                    interfaceElement.SetAttribute("threshold", networkInterface.Threshold.ToString());
                    interfaceElement.InnerText = networkInterface.Name;
                    networkElement.AppendChild(interfaceElement);
                }

                // cpu
                XmlElement cpuElement = doc.CreateElement("cpu");
                cpuElement.SetAttribute("enabled", StayOnForCpu.ToString());
                cpuElement.SetAttribute("usage-minimum", CpuUsageMinimum.ToString());
                SmartPowerElement.AppendChild(cpuElement);

                // processes
                XmlElement processesElement = doc.CreateElement("processes");
                processesElement.SetAttribute("enabled", StayOnForProcesses.ToString());
                SmartPowerElement.AppendChild(processesElement);

                foreach (string process in Processes) {
                    XmlElement processElement = doc.CreateElement("process");
                    processElement.InnerText = process;
                    processesElement.AppendChild(processElement);
                }

                // stay on for power request
                XmlElement powerRequestElement = doc.CreateElement("power-request");
                powerRequestElement.SetAttribute("display-power", StayOnForPowerRequestDisplayPower.ToString());
                powerRequestElement.SetAttribute("system-power", StayOnForPowerRequestSystemPower.ToString());
                powerRequestElement.SetAttribute("away-mode", StayOnForPowerRequestAwayMode.ToString());
                SmartPowerElement.AppendChild(powerRequestElement);

                // stop start services

                XmlElement stopStartServices = doc.CreateElement("stop-start-services");
                SmartPowerElement.AppendChild(stopStartServices);

                foreach (string service in StopStartServices)
                {
                    XmlElement stopStartService = doc.CreateElement("service");
                    stopStartService.InnerText = service;
                    stopStartServices.AppendChild(stopStartService);
                }

                // Rewriting the file changes its last write time, so a service with auto-reload on
                // picks it up at its next check.
                doc.Save(filePath);

                // After a save the file is reported as the source, even if the values came from
                // policy or defaults.
                SettingsSource = SmartPower.Shared.Settings.SettingsSource.File;


            }
            catch (Exception) { // error or unable to write file
                return false;
            }

            return true; // file saved

        }

        /// <summary>
        /// Returns false only when the folder is missing and cannot be created.
        /// </summary>
        public static bool CreateProgramDataFolder() {

            if (!Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SmartPower"))) {
                try {
                    Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SmartPower"));
                }
                catch (Exception) {
                    // unable to create configuration folder; cancel
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sets the service default settings.
        /// </summary>
        private void SetDefaults() {

            // Full defaults, used at construction and after a failed load. ClearSettings instead
            // empties everything for a loader to fill.
            Enabled = true;

            // Prefers hibernate, then suspend, with shutdown as the last resort because it needs
            // no capability check.
            if (Interop.IsHibernateAllowed()) TargetPowerState = TargetPowerStates.Hibernate;
            else if (Interop.IsSuspendAllowed()) TargetPowerState = TargetPowerStates.Suspend;
            else TargetPowerState = TargetPowerStates.Shutdown;

            GraceTime = 5;

            Debug = false;

            StopStartServices = new List<string>();
            StopStartServices.Add("DriveExtenderMigrator");
            StopStartServices.Add("Spooler");

            AutoReloadSettings = false;
            RunAfterResume = "";

            StayOnForUsers = true;
            StayOnForClients = false;
            StayOnForNetwork = false;
            StayOnForCpu = false;
            StayOnForSchedules = true;
            StayOnForProcesses = false;

            Clients = new List<string>();
            Processes = new List<string>();
            NetworkInterfaces = new List<NetworkInterface>();

            CpuUsageMinimum = 10;
            UserIdleTimeout = 30;

            // This all-day schedule runs from 00:00 to 23:59 inclusive, and StayOnForSchedules is
            // true. Together they keep the schedules rule active at every minute unless a loaded
            // source replaces them.
            Schedules = new List<Schedule>();

            // create default schedule 12am - 11:59pm every day,
            Schedule defaultSchedule = new Schedule(
                Schedule.DaysOfWeek.Monday | Schedule.DaysOfWeek.Tuesday | Schedule.DaysOfWeek.Wednesday | Schedule.DaysOfWeek.Thursday | Schedule.DaysOfWeek.Friday | Schedule.DaysOfWeek.Saturday | Schedule.DaysOfWeek.Sunday,
                new Time(0, 0),
                new Time(23, 59),
                true,
                "SmartPower"
            );

            Schedules.Add(defaultSchedule);

            StayOnForPowerRequestDisplayPower = false;
            StayOnForPowerRequestSystemPower = false;
            StayOnForPowerRequestAwayMode = false;

        }

        /// <summary>
        /// Empty baseline before a source is parsed: every rule is off and every list is empty.
        /// Only what the source specifies turns on, and no default schedule or services are added.
        /// </summary>
        private void ClearSettings() {

            Enabled = true;

            // set most secure target power state - a presumption; it should get overridden
            TargetPowerState = TargetPowerStates.Hibernate;

            GraceTime = 5;

            Debug = false;

            StopStartServices = new List<string>();

            AutoReloadSettings = false;
			RunAfterResume = "";

            StayOnForUsers = false;
            StayOnForClients = false;
            StayOnForNetwork = false;
            StayOnForCpu = false;
            StayOnForSchedules = false;
            StayOnForProcesses = false;

            Clients = new List<string>();
            Processes = new List<string>();
            NetworkInterfaces = new List<NetworkInterface>();

            CpuUsageMinimum = 10;
            UserIdleTimeout = 30;

            Schedules = new List<Schedule>();

            StayOnForPowerRequestDisplayPower = false;
            StayOnForPowerRequestSystemPower = false;
            StayOnForPowerRequestAwayMode = false;

        }

        /// <summary>
        /// Gets the date the configuration XML file was last modified on disk.
        /// </summary>
        public DateTime GetLastModifiedDateFromDisk() {

            string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"SmartPower\Configuration.xml");

            // check for existance of configuration file.
            if (File.Exists(filePath)) {
                // Local time, compared for exact equality against the value stored at the last
                // load.
                return File.GetLastWriteTime(filePath);
            }

            // MinValue when there is no file. A file appearing or disappearing then differs from
            // the stored value and triggers a reload.
            return DateTime.MinValue;

        }

        /// <summary>
        /// Gets an XML attribute text value, returning empty string as default if attribute doesn't exist.
        /// </summary>
        private string GetXmlAttribute(XmlNode node, string attributeName) {
            return GetXmlAttribute(node, attributeName, "");
        }

        /// <summary>
        /// Gets an XML attribute text value, returning default specified if attribute doesn't exist.
        /// </summary>
        private string GetXmlAttribute(XmlNode node, string attributeName, string defaultValue) {
            // A null node throws NullReferenceException here, which the loader's catch turns into
            // a failed load.
            if (node.Attributes[attributeName] == null) return defaultValue;
            else return node.Attributes[attributeName].Value;
        }

        /// <summary>
        /// Gets a schedule from Group Policy registry values.
        /// </summary>
        private Schedule GetScheduleFromRegistry(RegistryKey key, int scheduleNumber) {

            // Names use a two-digit number, so schedule 3 reads Schedule03StartHour and so on.
            string gpDayMon = "Schedule" + scheduleNumber.ToString("00") + "DayMon";
            string gpDayTue = "Schedule" + scheduleNumber.ToString("00") + "DayTue";
            string gpDayWed = "Schedule" + scheduleNumber.ToString("00") + "DayWed";
            string gpDayThu = "Schedule" + scheduleNumber.ToString("00") + "DayThu";
            string gpDayFri = "Schedule" + scheduleNumber.ToString("00") + "DayFri";
            string gpDaySat = "Schedule" + scheduleNumber.ToString("00") + "DaySat";
            string gpDaySun = "Schedule" + scheduleNumber.ToString("00") + "DaySun";

            string gpStartHour = "Schedule" + scheduleNumber.ToString("00") + "StartHour";
            string gpStartMinute = "Schedule" + scheduleNumber.ToString("00") + "StartMinute";

            string gpEndHour = "Schedule" + scheduleNumber.ToString("00") + "EndHour";
            string gpEndMinute = "Schedule" + scheduleNumber.ToString("00") + "EndMinute";

            string gpWakeUp = "Schedule" + scheduleNumber.ToString("00") + "WakeUp";

            string[] valueNames = key.GetValueNames();

            // All four time values must be present before any of them is read.
            if (!valueNames.Contains(gpStartHour) || !valueNames.Contains(gpStartMinute) || !valueNames.Contains(gpEndHour) || !valueNames.Contains(gpEndMinute)) {
                return null; // required settings are missing; no schedule exists, or it's invalid
            }

            // at least one day of the week is required

            if (
                !valueNames.Contains(gpDayMon) &&
                !valueNames.Contains(gpDayTue) &&
                !valueNames.Contains(gpDayWed) &&
                !valueNames.Contains(gpDayThu) &&
                !valueNames.Contains(gpDayFri) &&
                !valueNames.Contains(gpDaySat) &&
                !valueNames.Contains(gpDaySun)
            ) {
                return null; // no schedule exists, or it's invalid. don't process rest of settings
            }

            // get each setting

            int? startHour = GetIntFromRegistry(key, gpStartHour, 0, 23);
            int? startMinute = GetIntFromRegistry(key, gpStartMinute, 0, 59);
            int? endHour = GetIntFromRegistry(key, gpEndHour, 0, 23);
            int? endMinute = GetIntFromRegistry(key, gpEndMinute, 0, 59);

            // One out-of-range or non-DWORD part discards the whole schedule.
            if (startHour == null || startMinute == null || endHour == null || endMinute == null) {
                return null; // invalid schedule
            }

            // grab WakeUp setting - default to false

            bool wakeUp = GetBoolFromRegistry(key, gpWakeUp);

            // grab day settings

            Schedule.DaysOfWeek dow = Schedule.DaysOfWeek.None;

            // A day value that is present but 0 counts as off, so a schedule can end up with no
            // days and then never matches.
            if (GetBoolFromRegistry(key, gpDayMon)) dow |= Schedule.DaysOfWeek.Monday;
            if (GetBoolFromRegistry(key, gpDayTue)) dow |= Schedule.DaysOfWeek.Tuesday;
            if (GetBoolFromRegistry(key, gpDayWed)) dow |= Schedule.DaysOfWeek.Wednesday;
            if (GetBoolFromRegistry(key, gpDayThu)) dow |= Schedule.DaysOfWeek.Thursday;
            if (GetBoolFromRegistry(key, gpDayFri)) dow |= Schedule.DaysOfWeek.Friday;
            if (GetBoolFromRegistry(key, gpDaySat)) dow |= Schedule.DaysOfWeek.Saturday;
            if (GetBoolFromRegistry(key, gpDaySun)) dow |= Schedule.DaysOfWeek.Sunday;

            return new Schedule(dow, new Time((int)startHour, (int)startMinute), new Time((int)endHour, (int)endMinute), wakeUp, "SmartPower");
        }

        /// <summary>
        /// Gets an integer value from the specified registry key.
        /// </summary>
        private int? GetIntFromRegistry(RegistryKey key, string name, int min, int max) {

            object value = key.GetValue(name);

            if (value != null) {
                // Only DWORD is accepted. A REG_SZ such as "30" is reported and treated as absent.
                if (key.GetValueKind(name) == RegistryValueKind.DWord) {
                    // A DWORD comes back as int, so values above 2147483647 arrive negative and
                    // fail the range check.
                    int valueInt = (int)value;
                    if (valueInt >= min && valueInt <= max) {
                        return valueInt;
                    }
                    else {
                        // Reported and treated as absent. The caller then keeps its current value
                        // and loading continues.
                        LoadError(this, new LoadErrorArgs(String.Format("Value of {0} for {1} was outside allowed range of {2} to {3}.", valueInt, name, min, max)));
                        return null;
                    }
                }
                else {
                    LoadError(this, new LoadErrorArgs(String.Format("Value of {0} was not DWORD.", name)));
                    return null;
                }
            }

            return null;

        }

        /// <summary>
        /// Gets a boolean value from the specified registry key.
        /// </summary>
        private bool GetBoolFromRegistry(RegistryKey key, string name) {

            object value = key.GetValue(name);

            if (value != null) {
                if (key.GetValueKind(name) == RegistryValueKind.DWord) {
                    int valueInt = (int)value;
                    // 0 is false and any positive value is true. DWORDs that read as negative are
                    // also false.
                    return valueInt > 0;
                }
                else {
                    LoadError(this, new LoadErrorArgs(String.Format("Value of {0} was not DWORD.", name)));
                    return false;
                }
            }

            return false;

        }

        /// <summary>
        /// Gets a string value from the specified registry key.
        /// </summary>
        private string GetStringFromRegistry(RegistryKey key, string name) {

            object value = key.GetValue(name);

            if (value != null) {
                // Only REG_SZ is accepted. REG_EXPAND_SZ and REG_MULTI_SZ are reported and treated
                // as absent.
                if (key.GetValueKind(name) == RegistryValueKind.String) {
                    return (string)value;
                }
                else {
                    LoadError(this, new LoadErrorArgs(String.Format("Value of {0} was not REG_SZ.", name)));
                    return null;
                }
            }

            return null;

        }

    }

}
