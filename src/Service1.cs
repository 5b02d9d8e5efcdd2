using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.ServiceProcess;
using System.Configuration;
using System.Configuration.Install;
using System.Runtime.InteropServices;

using IntermecNotifications;
using IntermecNetworkInfoServer;

using System.Net;
using System.Xml;
using System.Collections;
using Microsoft.Win32;
using System.Threading;
using smartSystemXml = SmartSystemXmlTool;
using SmartSystemXmlTool;


using Intermec.DeviceManagement.SmartSystem;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TrapService
{
    /// <summary>
    /// This class extends ServiceBase to create an Intermec Message Router service.  It inturn communicates with the SS_API library.
    /// This library handles all the IQueue interactions.  To use the SS_API functions One must Init(), Connect(), Register(), SetEvent()...
    /// 
    /// This class should be registered with the local machine.
    /// </summary>

    // ---------------------------------    Registration
    // To register an application to run as a local service one can:
    // 0) optional step Build the application, otherwise you probably will need to register after each Build
    // 1) Enable Debugging ... which runs regsvr32.exe as a RemoteProgram with the command line arguments being a cls Id of the program
    //    Note: you must know the output filename for this to work (executable)
    // 2) run the command line regsvr32 with /s and the dll/exe name as an argument
    // 3) In Visual Studio, Build Setup project (MSI installer)
    //    Note: You must Rebuild for changes to C# objects to be added to MSI
    // 4) run setup (MSI) on the local machine (this will put in the cls related registry items)

    // Once registered, one can start/stop the service from 'Start | Control Panel | AdminTools | Services'.
    // The Startup type must be changed to Automatic for the service to start at boot-up.
    //

    /// <summary>
    /// Intermec managed service.  Provides a layer between the Smart System components and other components (e.g. asset management systems).
    /// </summary>
    [ServiceProcessDescription("Receives status updates from Intermec SmartSystems components")]
    public class Service1 : System.ServiceProcess.ServiceBase, IRequestForIQueueCall
    {
        #region Constants ..........................................
        // registry settings for "New Installs" (Notification from SmartSystems Installation Service)
        private const string REGISTRY_KEY_SERVER = @"Software\Intermec\SmartSystem\Server";
        private const string REGISTRY_VALUE_MASTER_IP = "Master Queue IP Address";
        private const string REGISTRY_VALUE_MASTER_PORT = "Master Queue Port";
        private const string REGISTRY_VALUE_ROOT_PATH = "RootPath";
        private const string REGISTRY_VALUE_SMARTSYSTEM_PATH = "SmartSystemPath";

        private const string REGISTRY_KEY_NEW_INSTALLS = "Software\\Intermec\\SmartSystem\\Server\\New Installs";
        private const string REGISTRY_VALUE_NEW_COMPONENT_INFO = "NewComponentInfoFile";
        private const string REGISTRY_VALUE_NEW_TOOL = "NewComponentTypeSpecificTool";
        private const string REGISTRY_VALUE_NEW_DATA_FILE = "NewDownloadableSoftwareFiles";
        private const string REGISTRY_VALUE_NEW_DIAGNOSTIC = "NewDiagnostic";
        private const string REGISTRY_VALUE_CONNECTION_TIMEOUT = "ConnectionTimeout";
        private const string REGISTRY_VALUE_DEBUG_LEVEL = "DebugLevel";
        private const string STRING_ZERO = "0";
        // For SSAPI    
        private const string GROUP_NAME = "SS_ASSET_GROUP";
        private const string LOCALHOST = "LOCALHOST";
        private const int DEFAULT_PORT = 52241;
        private const string DEFAULT_CONSOLE_CLIENT_NAME = "SS_CONSOLE";
        private const string LICENSE_MANAGER_CLIENT_NAME = "SS_LIC_MNGR";
        private const int MAXIMUM_CONNECTION_ATTEMPTS = 5;
        private const int MINUTES_BETWEEN_CONNECTION_ATTEMPTS = 1;
        private const uint DEFAULT_CONNECTION_TIMEOUT = 10; // seconds
        #endregion
        #region Declarations and Initializations ...................
        // delegate method typesafe value (return-type, params)
        private delegate void DelegateWriteToIqueue(string message, string concatenatedQueueName, string action);
        // event storage for delegate (implements empty event add/remove accesors)
        private event DelegateWriteToIqueue delegateThatWritesToIqueue;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        private XmlDocument docLogAsset = new System.Xml.XmlDocument();
        // Used to connect the management console 
        private Intermec.DeviceManagement.SmartSystem.SS_ApiEx ssApi = null;              // allow platform (namespace)
        
        // The type of object representing network devices
        private Type typeNetworkDevice = Type.GetTypeFromProgID("IntermecNetworkInfoServer.NetworkDevice", true);

        // Pointer used for callback functions, this pointer is to be intialzed
        // to the managed server.
        private IntPtr pointerIQ = new IntPtr(0);

        private string myQueueName = DEFAULT_CONSOLE_CLIENT_NAME;
        private byte debugLevel = 0;    // very little logging

        private uint connectionTimeout = DEFAULT_CONNECTION_TIMEOUT;

        private string refreshComponentXmlMessage = null;   // also see /inc/refreshComponent.xml
        private bool stopReadThread = false;                // for registry watcher thread

        private EventWaitHandle eventWaitHandle;            // used to synchronize registry updates of component, tool and data files

        private SmartSystemXmlTool.Parser updateP;          // parser for the most recent asset message

        private IRegisterNotifications notificationsRegistrator = null;

        // Core name of the master queue
        private string masterQueueCore;

        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
        private static extern int LoadLibrary(string dllname);

        private enum PresenceState : int
        {
            JoinedNetwork = 1,
            DepartedNetwork = 2,
        }

        #endregion
        #region Constructor ........................................
        /// <summary>
        /// Empty constructor.
        /// </summary>
        public Service1()
        {
            //
            // require for windows.form designer support
            //
            this.InitializeComponent();
        }
        #endregion
        #region Service Methods ....................................
        /// <summary>
        /// The main entry point for the process
        /// </summary>
        static void Main()
        {
            System.ServiceProcess.ServiceBase[] ServicesToRun;

            ServicesToRun = new System.ServiceProcess.ServiceBase[] { new Service1() };

            System.ServiceProcess.ServiceBase.Run(ServicesToRun);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // ServiceName (Calculated from Solution name)            
            // Case-sensitive for the Service
            this.ServiceName = "Intermec SmartSystems Trap Service";
            delegateThatWritesToIqueue += new DelegateWriteToIqueue(this.writeToIQueue);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #endregion
        #region EvenLog methods ....................................
        /// <summary>
        /// Handle to event Log.  Note:  should be called AFTER call to 'UpdateServerPath()'
        /// </summary>
        static EventLog eventLog;
        /// <summary>
        /// Add another event to the event log
        /// </summary>
        /// <param name="message"></param>
        /// <param name="type"></param>
        public static void writeEntryToLog(string message, EventLogEntryType type)
        {
            try
            {
                string logName = "SSB Trap Service";
                string applicationName = "SmartSystems (Intermec)";

                if (eventLog == null)
                {
                    // Create the source, if it does not already exist.
                    if (!System.Diagnostics.EventLog.SourceExists(logName,
                        System.Environment.MachineName))
                    {
                        System.Diagnostics.EventSourceCreationData eventSourceCreationData =
                            new System.Diagnostics.EventSourceCreationData(logName, applicationName);
                        System.Diagnostics.EventLog.CreateEventSource(eventSourceCreationData);
                    }

                    eventLog = new EventLog(applicationName, System.Environment.MachineName, logName);

                    // maximum size of any one log (1 MB)
                    eventLog.MaximumKilobytes = 1024;



                    // Set Event Log to Overwrite: Setting is OverwriteAsNeeded
                    eventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);
                }

                eventLog.WriteEntry(message, type);
            }
            catch (System.Exception)
            {
            }
        }
        #endregion
        #region Startup / Shutdown .................................
        /// <summary>
        /// Overrides the default 'Start' method of the service
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            // create and initialize the asynchronous delegate object 
            StartupTasksDelegate startupTasks = new StartupTasksDelegate(this.kickoffStartupTasks);

            writeEntryToLog("Intermec SmartSystems Trap Service starting up", EventLogEntryType.Information);

            // Tell the ThreadPool to execute the delegate
            startupTasks.BeginInvoke(new AsyncCallback(connCallback), startupTasks);

            // Check for new installs when the service starts.
            initializeNewInstallsRegistryValues();

            // Watch for registry changes made by the Intermec Installation service
            DelegateWatchRegistry registryWatchOperation = new DelegateWatchRegistry(this.watchRegistry);
            // The watcher loop runs on its own pool thread for the life of the service. It only
            // checks stopReadThread after a registry change wakes it.
            registryWatchOperation.BeginInvoke(new AsyncCallback(callbackRead), null);
        }

        /// <summary>
        /// Overrides the default 'Stop' method of the service
        /// </summary>
        protected override void OnStop()
        {
            UInt32 err = 999;
            try
            {
                // Set first so that callbackSsApi ignores any callbacks that arrive while the
                // connection is being torn down.
                stopReadThread = true;                                     // for read Thread
                try
                {
                    // All devices are marked disconnected before leaving the queue. A stopped
                    // service can no longer receive the messages that would mark them connected.
                    setComponentsToDisconnected();
                }
                catch (System.Exception e)
                {
                    writeEntryToLog("Exception setting components to disconnected\r\n" + e, EventLogEntryType.Warning);
                }

                // Deregistering here stops OnWriteToIQueueRequest calls from coming in after the
                // queue connection is gone.
                deregisterForIQueueRequests();

                if (ssApi != null)
                {
                    UInt32 iRet = ssApi.UnRegisterEvent("IQE_CORE_NAME");
                    if (iRet == 0)
                      writeEntryToLog("Successfully unregistered for IQE_CORE_NAME event", EventLogEntryType.Information);
                    else
                      writeEntryToLog("Failed to unregister for IQE_CORE_NAME event", EventLogEntryType.Warning);

                    iRet = ssApi.UnRegisterEvent("IQE_DISCONNECT");
                    if (iRet == 0)
                      writeEntryToLog("Successfully unregistered for IQE_DISCONNECT event", EventLogEntryType.Information);
                    else
                      writeEntryToLog("Failed to unregister for IQE_DISCONNECT event", EventLogEntryType.Warning);

                    UInt32 iret = ssApi.UnRegisterGroup(GROUP_NAME);
                    if (iret == 0)
                    {                                 
                        writeEntryToLog("Successfully deregistered to group: SS_ASSET_GROUP", EventLogEntryType.Information);
                    }
                    else
                    {
                        writeEntryToLog("Failed to deregister to group SS_ASSET_GROUP: " + iret, EventLogEntryType.Error);
                    }
                    // Disconnect comes after the unregister calls because those calls need a live
                    // connection.
                    err = ssApi.Disconnect();
                    if (err == 0)
                      writeEntryToLog("Disconnected from IQueue succesfully.", EventLogEntryType.Information);
                    else
                      writeEntryToLog("Error disconnecting from IQueue: " + err, EventLogEntryType.Warning);
                }
            }
            catch (Exception exp)
            {
                writeEntryToLog("Exception closing IQueue (" + err + ") " + exp, EventLogEntryType.Error);
            }
        }
        #endregion
        #region Async Callbacks ....................................
        // define delegate signature for the startup tasks
        internal delegate void StartupTasksDelegate();
        private delegate void DelegateWatchRegistry();

        /// <summary>
        /// Runs when kickoffStartupTasks ends. The delegate comes back through AsyncState because
        /// that is how OnStart passed it.
        /// </summary>
        private static void connCallback(IAsyncResult ar)
        {
            // This method gets called after the operation is complete!  
            // the following line extracts the object that was initially passed 
            // to the ThreadPool that originally started the operation. 
            StartupTasksDelegate startupTasks = (StartupTasksDelegate)ar.AsyncState;

            // This method (optional) is used to get the results of your method.  
            startupTasks.EndInvoke(ar);

            writeEntryToLog("Reached connCallback", EventLogEntryType.Information);
        }

        private static void callbackRead(IAsyncResult iar)
        {
        }

        private static void callbackWrite(IAsyncResult iar)
        {
            ((DelegateWriteToIqueue)iar.AsyncState).EndInvoke(iar);
        }

        #endregion
        #region IQueue Interaction .................................

        /// <summary>
        /// Reads timeout and debug level from the registry, then connects and registers for events
        /// and the asset group. If it cannot connect, it stops the whole service and rethrows.
        /// </summary>
        private void openConnectionToIQueue()
        {
            UInt32 err = 999;

            try
            {                

                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY_SERVER, true);
                if (registryKey != null)
                {
                    // The value must be stored as a string. Any other registry type makes the cast
                    // throw, and the outer catch then stops the service.
                    string val = (string)registryKey.GetValue(REGISTRY_VALUE_CONNECTION_TIMEOUT);
                    if (val != null && val != String.Empty)
                    {
                        try
                        {
                            // A non-numeric or negative value fails to convert and leaves
                            // connectionTimeout unchanged, 10 seconds by default.
                            connectionTimeout = Convert.ToUInt32(val);
                        }
                        catch (Exception exp)
                        {
                            writeEntryToLog("Connection timeout value in registry is not a proper number: " + val + "\nA default value of " + connectionTimeout + " will be used.\n" + exp + "\n" + exp.Message, EventLogEntryType.Warning);
                        }
                    }

                    try
                    {
                        // DebugLevel is read as a binary value and only its first byte is used. A
                        // missing or non-binary value fails the cast and the level falls back to
                        // 0.
                        byte[] arrayByte = (byte[])registryKey.GetValue(REGISTRY_VALUE_DEBUG_LEVEL);
                        if (arrayByte.Length >= 1)
                        {
                            debugLevel = arrayByte[0];
                        }
                    }
                    catch (Exception)
                    {
                        // no debug level registry value
                        debugLevel = 0;

                    }
                }

                // If no queue name is given, the default is "SS_CONSOLE".
                ssApi = new SS_ApiEx(myQueueName, null, new Intermec.DeviceManagement.SmartSystem.SS_ApiEx.Event_Callback(callbackSsApi));

                // optionally init with a key (to control who connections can connect)
                try
                {
                    byte[] key = System.Text.Encoding.UTF8.GetBytes("<SSAPI_INIT_KEY>");
                    ssApi.Init(key);
                }
                catch (Exception exp) // cs_ssapi does not yet expose an overload without a key - (an error is normal if the key does not match)
                {
                    writeEntryToLog("Exception initializing key for ssapi.\n" + exp, EventLogEntryType.Error);
                }
                // Must be set before Connect so connection attempts are logged at this level.
                ssApi.DebugLevel = debugLevel;
                // Should be the number of seconds you want to attepmt the connection


                writeEntryToLog("Attempting to connect to IQueue master queue.\nConnection will be attempted for " + connectionTimeout + " seconds.\nDebug level is: " + debugLevel, EventLogEntryType.Information);
                // Connect is retried every 500 ms until connectionTimeout seconds have passed
                // since this point. Each Connect call is also given the full timeout, so with the
                // default of 10 a slow failing call can make the total wait close to 20 seconds.
                DateTime timeToStopTryingToConnect = DateTime.Now + new TimeSpan(0, 0, (int)connectionTimeout);
                while (DateTime.Now < timeToStopTryingToConnect)
                {
                    err = ssApi.Connect(connectionTimeout);
                    if (err == 0)
                        break;
                    Thread.Sleep(500);
                }
                // err holds the result of the last attempt. Only 0 counts as connected.
                if (err == 0)
                {
                    writeEntryToLog("Successfully connected to IQueue.", EventLogEntryType.Information);

                    // Register for requests to send messages to devices
                    registerForIQueueRequests();

                    // Registering IQE_CORE_NAME and then signalling it asks the master to report
                    // its core name. The reply arrives in processEventString and sets
                    // masterQueueCore, which the "S" disconnect handling compares against.
                    UInt32 returnCore = ssApi.RegisterEvent("IQE_CORE_NAME");
                    if (returnCore == 0)
                        writeEntryToLog("Successfully registered for core name event.", EventLogEntryType.Information);
                    else
                        writeEntryToLog("Failed to register for core name event.", EventLogEntryType.Error);

                    UInt32 error = ssApi.SetEvent("IQE_CORE_NAME", DEFAULT_CONSOLE_CLIENT_NAME);
                    if (error != 0)
                    {
                        writeEntryToLog("Error signaling core name event : " + error, EventLogEntryType.Error);
                    }

                    // IQE_DISCONNECT events carry the client and core of a queue that went away.
                    // processEventString turns them into database updates.
                    UInt32 returnValue = ssApi.RegisterEvent("IQE_DISCONNECT");
                    if (returnValue == 0)
                      writeEntryToLog("IQE_DISCONNECT event registration succesful.", EventLogEntryType.Information);
                    else
                      writeEntryToLog("IQE_DISCONNECT event registration failed.", EventLogEntryType.Warning);

                    // perform a group register to find asset managmenet data
                    UInt32 iret = ssApi.RegisterGroup(GROUP_NAME);
                    if (iret == 0)
                    {
                        writeEntryToLog("Successfully registered to group: SS_ASSET_GROUP", EventLogEntryType.Information);
                    }
                    else
                    {
                        writeEntryToLog("Failed to register to group SS_ASSET_GROUP: " + iret, EventLogEntryType.Error);
                    }
                }
                else
                {
                    writeEntryToLog("Error connecting to IQueue: " + err, EventLogEntryType.Error);
                    // Thrown into the catch below so the failure path is the same as for any other
                    // exception.
                    throw new ApplicationException("Unable to connect to IQueue: " + err);
                }
            }
            catch (Exception exp)
            {
                writeEntryToLog("Exception opening IQueue connection " + exp, EventLogEntryType.Error);

                // Shut down the service
                ServiceController service = new ServiceController(this.ServiceName);
                // Stops the service, then rethrows. kickoffStartupTasks catches and logs the
                // rethrow, so discovery is never requested after a failed connection.
                service.Stop();

                // Propagate the error
                throw exp;
            }
        }

        #region IQueue message parsing .............................
        /// <summary>
        /// Entry point for every queue callback. Only "Notify" actions are acted on. The rest are
        /// only logged.
        /// </summary>
        private void callbackSsApi(string deviceName, string componentName, string msgId, string action, string eventData, SS_ApiEx obj)
        {
            // After OnStop starts, callbacks may still arrive. Returning here keeps them from
            // touching a queue that is being closed.
            if (stopReadThread) return;             // read thread stops sending exit returns are treatd as further callbacks

            // Kept as the raw text in case the data is not well-formed XML. The indented form
            // below replaces it only if parsing succeeds.
            string strInData = eventData.ToString();

            try
            {
                // format the xML for logging
                docLogAsset.XmlResolver = null;
                docLogAsset.LoadXml(eventData);
                System.Text.StringBuilder sb = new StringBuilder();
                System.Xml.XmlTextWriter xmlWriter = new XmlTextWriter(new System.IO.StringWriter(sb));

                xmlWriter.Formatting = System.Xml.Formatting.Indented;
                // One tab per nesting level keeps the event log entry readable.
                xmlWriter.Indentation = 1;     // tab width factor
                xmlWriter.IndentChar = '\t';    // character used to indent    

                docLogAsset.Save(xmlWriter);

                strInData = sb.ToString();
            }
            catch (Exception)
            {
            }

            DateTime now = DateTime.Now;

            // Maintain a log of all input from SS_API
            writeEntryToLog("Callback from SS_API\r\n" +
                "Time: " + now.ToLongTimeString() + ":" + now.Millisecond +
                "\r\nDevice name: " + deviceName +
                "\r\nComponentName: " + componentName +
                "\r\nMessage ID: " + msgId +
                "\r\nAction: " + action +
                "\r\nEvent Data:\r\n" + strInData + "\r\n",
                EventLogEntryType.Information);

            try
            {
                if (action == "Notify")
                {
                    SmartSystemXmlTool.Parser parser = new SmartSystemXmlTool.Parser(eventData);
                    // A message with an Event group carries a queue event such as IQE_CORE_NAME or
                    // IQE_DISCONNECT. Anything else is treated as an asset report.
                    string xpath = "/descendant::Group[@Name='Event']";
                    XmlNode node = parser.findNode(xpath);

                    if (node != null) // Event Group starts with "/Subsystem/Group[@Name='Event']/"
                    {
                        // Only the first Field in the document is used. Its Name attribute is the
                        // event name and its inner XML is the event string.
                        xpath = "/descendant::Field";
                        node = parser.findNode(xpath);
                        if (node != null)
                        {
                            string strEventString;
                            strEventString = node.InnerXml;
                            string strEventName = node.Attributes["Name"].Value;
                            // An empty event string is dropped without logging.
                            if (strEventString != null && strEventString != String.Empty)
                                processEventString(strEventName, strEventString);
                        }
                    }
                    else
                    {
                        // also make sure the messages did not come from the SS_Console these will not contain
                        // the necessary asset info.
                        if (componentName != DEFAULT_CONSOLE_CLIENT_NAME &&
                            componentName.ToUpper() != "SSCONFIGLET")
                        {
                            parseAssetMessageAndUpdateDatabase(eventData, componentName, deviceName); //eventString is the xml message from the client
                        }
                        // If the message is from the License Manager Processor (client name SS_LIC_MNGR), then
                        // parse the asset message.
                        if (componentName == LICENSE_MANAGER_CLIENT_NAME && deviceName == LOCALHOST)
                        {
                            parseLicenseServerInfo(eventData, componentName, deviceName);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                writeEntryToLog("Exception in ssapi callback: " + ex + "\n" + ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Process an event string
        /// </summary>
        /// <param name="eventName"></param>
        /// <param name="eventString"></param>

        // "Event Name      Event String
        //IQE_CORE_NAME           smartsystem:920c/GC28107652/SQConnector:L142
        //IQE_ASSET    smartsystem:920c/GC28107652/SQConnector:L142
        //IQE_ASSET    0120171418530609,0,05040B6E / 3600001A / GC28107652,API - Device, 920c, 00000000 - 0000 - 0000 - 0000 - 000000000000, GC28107652,C,SystemOnline,11 / 21 / 2008 6:5:39,SSPBv3.1.1.1(Java),API - Device,
        // 0110171418535548,0,DhcpClient_G17,SSPB,A518,00000000 - 0000 - 0001 - 0000 - 000000000006,1920180058404C6,N,NotApplicable,1/21/2010 17:52:36,1.5K,SSPB,V3.1,,192.168.1.176,
        //IQE_ASSET 0120171418530609,0,05040B6E/3600001A/GC28107652,API-Device,920C,00000000-0000-0000-0000-000000000000,GC28107652,C,SystemOnline,11/21/2008 17:52:35,SSPBv3.1.1.1(Java),API-Device,


        private void processEventString(string eventName, string eventString)
        {
            try
            {
                writeEntryToLog("Event " + eventName + " string received: " + eventString, EventLogEntryType.Information);
                // below we currently use delimiters to parse the event string.
                Int32 index;
                String clientName = null;
                String coreName = null;
                String event_flag = null;


                if (eventName == "IQE_CORE_NAME")
                {
                    // master core name received.
                    masterQueueCore = eventString;
                    writeEntryToLog("IQE_CORE_NAME event received.  New core name: " + masterQueueCore, EventLogEntryType.Information);
                }
                else
                {

                    index = eventString.IndexOf(",");
                    // index > 0 also rejects a string that starts with a comma, so an empty first
                    // field skips the event without logging.
                    if (index > 0)
                    {                       
                        String firstField = eventString.Substring(0, index).Trim();
                        // A first field that is not an integer throws here, and the outer catch
                        // drops the whole event with an error log.
                        Convert.ToInt32(firstField);

                        // Parse asset message - will not have this format
                        String remainder = eventString.Substring(index + 1);

                        index = remainder.IndexOf(",");
                        if (index > 0)
                        {
                            clientName = remainder.Substring(0, index).Trim();
                            // A client name starting with '*' is a wildcard and is ignored, as the
                            // comment further down notes.
                            if (!clientName.StartsWith("*"))
                            {

                                remainder = remainder.Substring(index + 1);

                                //  Assume asset message if core name is blank.  Just try to parse it and be done.
                                index = remainder.IndexOf(",");
                                if (index > 0)
                                {
                                    // The core name is not trimmed, unlike the client name. Any
                                    // spaces around it stay part of the name that is compared and
                                    // concatenated.
                                    coreName = remainder.Substring(0, index);
                                    remainder = remainder.Substring(index + 1);
                                    // check for event flag
                                    index = remainder.IndexOf(",");
                                    if (index > 0)
                                    {
                                        event_flag = remainder.Substring(0, index);
                                    }
                                    else
                                    {
                                        // With no further comma, the rest of the string is the
                                        // flag, so a trailing flag without a comma still counts.
                                        event_flag = remainder;
                                    }
                                }
                                else
                                {
                                    // With only a core name and no flag, event_flag stays null and
                                    // the disconnect check below skips the event.
                                    coreName = remainder;
                                }


                                // Will contain a client and core name of the device to remove.  If the client/core name contains a '*', ignore this field.
                                if (eventName == "IQE_SLAVE_DISCONNECTED" || eventName == "IQE_DISCONNECT")
                                {
                                    // A specific core/client was disconnected, update its state in the database.
                                    writeEntryToLog("Received disconnect event for " + clientName, EventLogEntryType.Information);

                                    // All three of client, core and flag must be present.
                                    // Otherwise nothing in the database changes.
                                    if (clientName != null && coreName != null && clientName != "" && coreName != "" && event_flag != null)
                                    {
                                        // "D" (either case) marks one device disconnected, looked
                                        // up by the queue name formed by client followed by core.
                                        if (event_flag.ToUpper() == "D")        // well known client,core Queue (needed by CE devices, but may also be used by SS Consoles with well known queue (so avoid it just in case)
                                        {
                                            // Same client+core concatenation as concatQueueName in
                                            // parseAssetMessageAndUpdateDatabase, so the lookup
                                            // finds the record that the asset message stored.
                                            string queueName = clientName + coreName;
                                            INetworkDevice5 objNetworkDevice = null;
                                            try
                                            {
                                                objNetworkDevice = (INetworkDevice5)ComHelpers.CreateRemoteInstance(typeNetworkDevice.GUID, null);
                                                objNetworkDevice.SetToDisconnectedByQueueName(queueName);
                                            }
                                            catch (Exception exp)
                                            {
                                                writeEntryToLog("Error updating disconnected device's display: " + exp + " " + exp.Message, EventLogEntryType.Error);
                                            }
                                            finally
                                            {
                                                if (objNetworkDevice != null)
                                                {
                                                    ((IDisposable)objNetworkDevice).Dispose();
                                                }
                                            }
                                        }
                                        else if (event_flag.ToUpper() == "S" && coreName == masterQueueCore)        // only SS Consoles can be masters
                                        {
                                            // In this branch the client field is passed as a core
                                            // name.
                                            INetworkDevice5 objNetworkDevice = null;
                                            try
                                            {
                                                objNetworkDevice = (INetworkDevice5)ComHelpers.CreateRemoteInstance(typeNetworkDevice.GUID, null);
                                                objNetworkDevice.SetToDisconnectedByCoreName(clientName);
                                            }
                                            catch (Exception exp)
                                            {
                                                writeEntryToLog("Error updating disconnected device's display: " + exp + " " + exp.Message, EventLogEntryType.Error);
                                            }
                                            finally
                                            {
                                                if (objNetworkDevice != null)
                                                {
                                                    ((IDisposable)objNetworkDevice).Dispose();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // Log the error
                writeEntryToLog("Error processing event string: " + eventString + "\n" + exp + exp.Message, EventLogEntryType.Error);
            }
        }


        #endregion


        /// <summary>
        /// Cuts the string at the first NUL and trims it. For example, "abc \0junk" gives "abc". A
        /// NUL at position 0 or a null input gives "".
        /// </summary>
        private string removeNullCharactersFromString(string str)
        {
            string properString = "";
            if (str != null)
            {
                int indexOfChar0 = str.IndexOf("\0");
                if (indexOfChar0 < 0)
                    properString = str;
                else if (indexOfChar0 > 0)
                    properString = str.Substring(0, indexOfChar0);
            }
            return properString.Trim();
        }
        #endregion
        #region IRequestForIQueueCall methods ......................
        #region Registration ...................

        // returns the notifications registrator, creating it if necessary
        private IRegisterNotifications getNotificationsRegistratorObject()
        {
            if (notificationsRegistrator == null)
            {
                System.Type type = System.Type.GetTypeFromProgID("IntermecNotifications.RegisterNotificat", true);
                notificationsRegistrator = (IRegisterNotifications)Activator.CreateInstance(type);
            }
            return notificationsRegistrator;
        }
        /// <summary>
        /// Register for notifications of the OnWriteToIQueueRequest call.  At present this method just forwards
        /// calls to the IQueue.
        /// </summary>
        private void registerForIQueueRequests()
        {
            try
            {
                // Passes this service as the IRequestForIQueueCall sink. OnWriteToIQueueRequest is
                // then called through COM.
                getNotificationsRegistratorObject().RegisterForIQueueRequests(this);
            }
            catch (System.Exception exp)
            {
                writeEntryToLog("Error registering for IQueue request notifications: " + exp + " " + exp.Message, EventLogEntryType.Error);
            }
        }
        /// <summary>
        /// Deregister for notifications of the OnWriteToIQueueRequest call
        /// </summary>
        private void deregisterForIQueueRequests()
        {
            // Nothing to release if registration never created the object.
            if (notificationsRegistrator != null)
            {
                try
                {
                    getNotificationsRegistratorObject().UnRegisterForIQueueRequests(this);
                }
                catch (System.Exception exp)
                {
                    writeEntryToLog("Error deregistering for IQueue request notifications: " + exp + " " + exp.Message, EventLogEntryType.Error);
                }
                finally
                {
                    // Runs even when UnRegister throws, so the COM reference is always released
                    // and the field cleared. A later registration then creates a fresh object.
                    Marshal.ReleaseComObject(getNotificationsRegistratorObject());
                    notificationsRegistrator = null;
                }
            }
        }
        #endregion
        #region writeToIQueue ........... Callback Async from COM interface
        // Support for IQueue
        /// <summary>
        /// Asynchronous callback allows some notifier or controller the ability to send data to the queue
        /// Note, NO callback yet implemented, future flags parameter designed for this.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="concatenatedQueueName"></param>
        private void writeToIQueue(string message, string concatenatedQueueName, string strAction)
        {
            try
            {
                // Check the state of the connection and fail if we are not connected
                if (ssApi.IsConnected() != SS_CONNECTION_STATE.CONNECTED)
                {
                    throw new ApplicationException("Cannot process writeToIqueue, becaues we are not connected to IQueue");
                }

                // Parse the destination client and core name from the concatenated queue name.
                // Send the message to the unit
                string clientName = null;
                string coreName = null;
                INetworkDevice5 objNetworkDevice = null;
                try
                {
                    objNetworkDevice = (INetworkDevice5)ComHelpers.CreateRemoteInstance(typeNetworkDevice.GUID, null);

                    // NetworkDevice splits the concatenated queue name into client and core. The
                    // split is not done locally.
                    clientName = objNetworkDevice.GetClientNameFromQueueName(concatenatedQueueName);
                    coreName = objNetworkDevice.GetCoreNameFromQueueName(concatenatedQueueName);
                }
                catch (System.Exception exp)
                {
                    writeEntryToLog("Error parsing destination client name and core name from: " + concatenatedQueueName + "\n" + exp + "\n" + exp.Message, EventLogEntryType.Error);
                    // Returning inside try still runs the finally, so the COM object is disposed
                    // on this path too.
                    return;
                }
                finally
                {
                    if (objNetworkDevice != null)
                    {
                        ((IDisposable)objNetworkDevice).Dispose();
                    }
                }

                if (clientName == null)
                {
                    writeEntryToLog("Cannot send <" + message + "> because the destination client name could not be determined from " + concatenatedQueueName, EventLogEntryType.Error);
                    return;
                }

                if (coreName == null)
                {
                    writeEntryToLog("Cannot send <" + message + "> because the destination core name could not be determined from " + concatenatedQueueName, EventLogEntryType.Error);
                    return;
                }

                string action = "Notify";
                if (strAction != null && strAction != String.Empty)
                    action = strAction;

                writeEntryToLog("Sending message to " + clientName + coreName + "\nMessage type: " + action + "\nMessage:\n" + message, EventLogEntryType.Information);
                // DoAction takes core first and client last.
                uint error = ssApi.DoAction(coreName, action, message, clientName);
                if (error == 0)
                {
                    writeEntryToLog("Successfully sent message to : " + coreName + clientName + "\nMessage: " + message, EventLogEntryType.Information);
                }
                else
          {
                    writeEntryToLog("Failed to send message to " + coreName + clientName + "\nReturn code: " + error + "\nMessage: " + message, EventLogEntryType.Error);
                }
            }
            catch (System.Exception exp)
            {
                writeEntryToLog("TrapService exception writing to IQueue " + exp, EventLogEntryType.Warning);
                return;
            }
        }
        /// <summary>
        /// Asynchronous callback allows some notifier or controller the ability to send data to the queue
        /// Note, NO callback yet implemented, future flags parameter designed for this.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="concatenatedQueueName"></param>
        private void writeToIQueueLAPI(string message, string concatenatedQueueName)
        {
            try
            {
                // Parse the destination client and core name from the concatenated queue name.
                string clientName = null;
                string coreName = null;
                INetworkDevice5 objNetworkDevice = null;
                try
            {
                    objNetworkDevice = (INetworkDevice5)ComHelpers.CreateRemoteInstance(typeNetworkDevice.GUID, null);

                    clientName = objNetworkDevice.GetClientNameFromQueueName(concatenatedQueueName);
                    coreName = objNetworkDevice.GetCoreNameFromQueueName(concatenatedQueueName);
                }
                catch (System.Exception exp)
                {
                    writeEntryToLog("Error parsing destination client name and core name from: " + concatenatedQueueName + "\n" + exp + "\n" + exp.Message, EventLogEntryType.Error);
                    return;
                }
                finally
                {
                    if (objNetworkDevice != null)
                    {
                        ((IDisposable)objNetworkDevice).Dispose();
                    }
                }

                if (clientName == null)
                {
                    writeEntryToLog("Cannot send <" + message + "> because the destination client name could not be determined from " + concatenatedQueueName, EventLogEntryType.Error);
                    return;
                }

                if (coreName == null)
                {
                    writeEntryToLog("Cannot send <" + message + "> because the destination core name could not be determined from " + concatenatedQueueName, EventLogEntryType.Error);
                    return;
                }
            }
            catch (System.Exception exp)
            {
                writeEntryToLog("TrapService exception writing to IQueue " + exp, EventLogEntryType.Warning);
                return;
            }
        }
        #endregion
        #region Misc Registry Update scheme (new installs) ...................
        /// <summary>
        /// Checks the registry for newly installed or removed components.
        /// </summary>
        /// <param name="obj"></param>
        /// 
        /// Registry value that indicates if component has been uninstalled / installed (or a file for a component).
        /// Based of its value new component data files are updated (such as diagnostic or discovery asset message data).
        public static void checkRegistryForInstalledComponents(object obj)
        {
            try
            {
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY_NEW_INSTALLS, true);
                if (registryKey != null)
                {
                    // See if new component info file has been installed or removed, update if necessary.
                    object obj1 = registryKey.GetValue(REGISTRY_VALUE_NEW_COMPONENT_INFO);
                    if (obj1 != null)
                    {
                        string value = obj1.ToString();
                        if (value != STRING_ZERO)
                        {
                            // The flag is cleared before the inventory update. A change the
                            // installer writes during the update then sets it again and is picked
                            // up on the next pass.
                            registryKey.SetValue(REGISTRY_VALUE_NEW_COMPONENT_INFO, STRING_ZERO);
                            writeEntryToLog("Component info file installed or uninstalled.", EventLogEntryType.Information);
                            // This write, like the others, fires the registry watcher again. The
                            // next pass then sees every flag at "0" and does nothing, which ends
                            // the cycle.
                            updateComponentInventory();
                        }
                    }
                    else
                        registryKey.SetValue(REGISTRY_VALUE_NEW_COMPONENT_INFO, STRING_ZERO);

                    // See if new tool info file has been installed or removed, update if necessary.
                    object obj2 = registryKey.GetValue(REGISTRY_VALUE_NEW_TOOL);
                    if (obj2 != null)
                    {
                        string value = obj2.ToString();
                        if (value != STRING_ZERO)
                        {
                            registryKey.SetValue(REGISTRY_VALUE_NEW_TOOL, STRING_ZERO);
                            writeEntryToLog("Component type specific tool installed or uninstalled.", EventLogEntryType.Information);
                            updateToolInventory();
                        }
                    }
                    else
                        registryKey.SetValue(REGISTRY_VALUE_NEW_TOOL, STRING_ZERO);

                    // See if new data file info file has been installed or removed, update if necessary.
                    object obj3 = registryKey.GetValue(REGISTRY_VALUE_NEW_DATA_FILE);
                    if (obj3 != null)
                    {
                        string value = obj3.ToString();
                        if (value != STRING_ZERO)
                        {
                            registryKey.SetValue(REGISTRY_VALUE_NEW_DATA_FILE, STRING_ZERO);
                            writeEntryToLog("Data file installed or uninstalled.", EventLogEntryType.Information);
                            updateDataFileInventory();
                        }
                    }
                    else
                        registryKey.SetValue(REGISTRY_VALUE_NEW_DATA_FILE, STRING_ZERO);

                    // See if new diagnostic data file info file has been installed or removed, update if necessary.
                    object obj4 = registryKey.GetValue(REGISTRY_VALUE_NEW_DIAGNOSTIC);
                    if (obj4 != null)
                    {
                        string value = obj4.ToString();
                        if (value != STRING_ZERO)
                        {
                            registryKey.SetValue(REGISTRY_VALUE_NEW_DIAGNOSTIC, STRING_ZERO);
                            writeEntryToLog("Diagnostic installed or uninstalled.", EventLogEntryType.Information);
                            updateDiagnosticsTable();
                        }
                    }
                    else
                        registryKey.SetValue(REGISTRY_VALUE_NEW_DIAGNOSTIC, STRING_ZERO);
                    registryKey.Close();
                }
                else // reg entries fof installations not in registry (first time a ssapi install or service must have occured), create initial entries
                {
                    // With the key missing, the flags are created as "0". Nothing is updated on
                    // this pass.
                    initializeNewInstallsRegistryValues();
                }
            }
            catch (System.Exception e)
            {
                writeEntryToLog("Exception checking registry for installed components: " + e, EventLogEntryType.Error);
            }

        }
        /// <summary>
        /// init the registry entries associated with newly installed components, tools, and data files.
        /// </summary>
        private static void initializeNewInstallsRegistryValues()
        {
            try
            {
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY_NEW_INSTALLS, true);
                // Create the key if it does not exist yet.
                if (registryKey == null)
                {
                    // CreateSubKey returns the key, but it is reopened writable on the next line
                    // so both branches use the same kind of handle.
                    Registry.LocalMachine.CreateSubKey(REGISTRY_KEY_NEW_INSTALLS).Close();
                    registryKey = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY_NEW_INSTALLS, true);
                }
                registryKey.SetValue(REGISTRY_VALUE_NEW_COMPONENT_INFO, STRING_ZERO);
                registryKey.SetValue(REGISTRY_VALUE_NEW_DATA_FILE, STRING_ZERO);
                registryKey.SetValue(REGISTRY_VALUE_NEW_TOOL, STRING_ZERO);
                registryKey.SetValue(REGISTRY_VALUE_NEW_DIAGNOSTIC, STRING_ZERO);
                registryKey.Close();
            }
            catch (System.Exception e)
            {
                writeEntryToLog("Exception initializing registry for installed components: " + e, EventLogEntryType.Error);
            }

        }
        #region Watch IQServer\New Installs\... registry keys (located in registry) ...................

        /// <summary>
        /// Blocks until a value under New Installs (subkeys included) is set, then rescans all four
        /// flags. Stopping takes effect only after the next change wakes Wait.
        /// </summary>
        private void watchRegistry()
        {
            RegistryWatcher watcher = new RegistryWatcher( RegistryWatcher.RegistryHive.HKEY_LOCAL_MACHINE,
                    REGISTRY_KEY_NEW_INSTALLS, 
                RegistryWatcher.NotifyFilterFlags.RegNotifyChangeLastSet, true);

            while( !stopReadThread)
            {
                watcher.Wait();
                checkRegistryForInstalledComponents(null);
            }
        }
        #endregion
        #endregion
        #region OnWriteToIQueueRequest ... Callback from COM interface
        /// <summary>
        /// COM callback for the registered notifier. "Discover" and "Refresh" are commands handled
        /// here and compared case-sensitively. Any other message is sent as is to the destination.
        /// </summary>
        public void OnWriteToIQueueRequest(string message, string destinationConcatenatedString, string strAction)
        {
            // Log it, just for our information
            try
            {
                writeEntryToLog("Received request to send message to " + destinationConcatenatedString + "\nMessage type: " + strAction + "\nMessage:\n" + message, EventLogEntryType.Information);

                if (message == "Discover")
                {
                    // Data file inventory is refreshed before components are asked to report.
                    updateDataFileInventory();  // this was the seperate function - may be they wanted to change where the user list was obtained.
                    requestIqueueDiscovery();
                }
                else if (message == "Refresh")
                {
                    string xmlStr = getRefreshXmlString();
                    // getRefreshXmlString never returns null, so Refresh always sends the
                    // ForceAssetMsg request with the "Set" action.
                    if (xmlStr != null)
                        delegateThatWritesToIqueue.BeginInvoke(xmlStr, destinationConcatenatedString, "Set", new AsyncCallback(callbackWrite), delegateThatWritesToIqueue); // "Set" Is for IPB 5+ devcies (CE devie should see this action as the default operation).
                }
                else
                    delegateThatWritesToIqueue.BeginInvoke(message, destinationConcatenatedString, strAction, new AsyncCallback(callbackWrite), delegateThatWritesToIqueue);
            }
            catch (Exception exp)
            {
                // Log the error
                writeEntryToLog("Exception while writing attempting to write a message to IQueue.\nMessage: " + message + "\nDestination: " + destinationConcatenatedString + "\n" + exp + "\n" + exp.Message, EventLogEntryType.Error);
            }
        }
        #endregion
        #region Misc Xml helper functions ...................
        /// <summary>
        /// Return a sting with the file contents formatted in xml tag notation.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private string getRefreshXmlStringFromFile(string file)
        {
            try
            {
                // The file is read only once. Later calls return the cached string, so edits to
                // the file take effect only after a restart. If loading fails, the result stays
                // null and a later call tries again.
                if (refreshComponentXmlMessage == null)
                {
                    Parser parser = new Parser();
                    parser.LoadFile(file);
                    refreshComponentXmlMessage = parser.GetXmlString();
                }
            }
            catch (Exception exp)
            {
                writeEntryToLog("Exception reading refreshComponent.xml:\n" + exp + "\n" + exp.Message, EventLogEntryType.Error);
            }

            return refreshComponentXmlMessage;
        }

        /// <summary>
        /// Read value stored in registry indicating the root path of where the smartsystem components are stored.
        /// </summary>
        /// <returns></returns>
        private string getServerDirectory()
        {
            // Returns null when the key or value is missing or empty, or when it is not a string.
            try
            {
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY_SERVER, false);
                if (registryKey != null)
                {
                    string value = (string)registryKey.GetValue(REGISTRY_VALUE_ROOT_PATH);
                    if (value != null && value != String.Empty)
                        return value;
                }
            }
            catch (System.Exception e)
            {
                writeEntryToLog("Error getting server path from registry:\n" + e + "\n" + e.Message, EventLogEntryType.Error);
            }
            return null;
        }
        /// <summary>
        /// Read value stored in registry indicating the root path of where the smartsystem components are stored.
        /// </summary>
        /// <returns></returns>
        private string getSmartSystemDirectory()
        {
            try
            {

                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY_SERVER, false);
                if (registryKey != null)
                {
                    string value = (string)registryKey.GetValue(REGISTRY_VALUE_SMARTSYSTEM_PATH);
                    if (value != null && value != String.Empty)
                        return value;
                }
            }
            catch (System.Exception e)
            {
                writeEntryToLog("Error getting SmartSystem path from registry:\n" + e + "\n" + e.Message, EventLogEntryType.Error);
            }
            return null;
        }
        #endregion
        #region Parse Xml associated with assets / upate database
        #region database update ........
        // Assume this is all being done on 1 thread
        public void parseAssetMessageAndUpdateDatabase(string xmlMessage, string clientNameFromIq, string coreNameFromIq)
        {
            string type = null, family = null, model = null, hardwareConfiguration = null, uniqueId = null,
                val = null, queueName = null, core = null, clientName = null,
                site = null, subsystemVersion = null, sspbVersion = null, activeFirmware = null, serverVersion = null;
            string ipAddress = null;
            int state = 0;

            string concatQueueName = null;
            DateTime lastPolledTime = DateTime.Now;

            // Perform a parsing of the Xml message 
            SmartSystemXmlTool.Parser xmlUtil = new SmartSystemXmlTool.Parser(xmlMessage);
            // Find the client path
            queueName = xmlUtil.findString("//Group[@Name='Identity']/Field[@Name='IqQueueName']");
            core = xmlUtil.findString("//Group[@Name='Identity']/Field[@Name='IqCoreName']");
            if (queueName == null || core == null)
            {
                writeEntryToLog("Incompatible format of asset message: " + xmlMessage, EventLogEntryType.Warning);
                return;
            }
            // The concatenation is the device's queue name and the key used for the record. With
            // queue "CLIENT" and core "C1" it is "CLIENTC1", and coreNameLength is 6, the length
            // of the queue-name part.
            concatQueueName = queueName + core;
            int coreNameLength = queueName.Length;

            // Stored in a field, so it keeps the last asset message parsed. This assumes callbacks
            // run one at a time, as the comment above the method says.
            updateP = new SmartSystemXmlTool.Parser(xmlMessage);

            type = updateP.findString("//Group[@Name='Identity']/Field[@Name='Type']");
            family = updateP.findString("//Group[@Name='Identity']/Field[@Name='Family']");
            model = updateP.findString("//Group[@Name='Identity']/Field[@Name='Model']");
            hardwareConfiguration = updateP.findString("//Group[@Name='Identity']/Field[@Name='HardwareConfiguration']");
            uniqueId = updateP.findString("//Group[@Name='Identity']/Field[@Name='UniqueId']");
            // The state comes from Ready-to-Work. The Reason can be missing and is then stored as
            // empty.
            state = updateP.findInt("//Group[@Name='Ready-to-Work']/Field[@Name='State']");
            val = updateP.findString("/descendant::Group[@Name='Ready-to-Work']/Field[@Name='Reason']");
            site = updateP.findString("//Group[@Name='Identity']/Field[@Name='SiteName']");

            #region get extra values to store, not for Java Version 
            subsystemVersion = updateP.findString("//Group[@Instance='SS_Ref_Client']/Group[@Instance='Info']/Group[@Instance='Version']/Field[@Name='Value']");
            // Set to empty so that the required-field check below never fails on Reason.
            if (val == null)
                val = String.Empty;
            ipAddress = updateP.findString("//Group[@Name='Identity']/Field[@Name='IPAddress']");

            sspbVersion = updateP.findString("//Group[@Instance='SSPB']/Group[@Instance='Info']/Group[@Instance='Version']/Field[@Name='Value']");


            activeFirmware = updateP.findString("//Group[@Instance='Firmware']/Group[@Instance='Info']/Group[@Instance='Version']/Field[@Name='Value']");
            serverVersion = updateP.findString("//Group[@Name='Identity']/Field[@Name='ServerVersion']");
            #endregion
            clientName = updateP.findString("//Group[@Name='Identity']/Field[@Name='Hostname']");

            // Set again just before commit, so the polled time is when parsing finished.
            lastPolledTime = DateTime.Now;

            if (type == null || family == null || model == null || hardwareConfiguration == null || uniqueId == null || val == null)
            {
                writeEntryToLog("Incompatible format of asset message: " + xmlMessage, EventLogEntryType.Warning);
                return;
            }
            INetworkDevice5 objNetworkDevice = null;
            try
            {
                objNetworkDevice = (INetworkDevice5)ComHelpers.CreateRemoteInstance(typeNetworkDevice.GUID, "");

                // UniqueId goes to the database as ASCII bytes. Non-ASCII characters become '?'.
                byte[] uidByteArray = System.Text.Encoding.ASCII.GetBytes(uniqueId);
                objNetworkDevice.CommitDeviceStatusByConcatenatedQueueName2(concatQueueName, type, family, model, uidByteArray, hardwareConfiguration, state,
                    val, lastPolledTime, xmlMessage, coreNameLength, clientName, subsystemVersion, site, ipAddress,
                    sspbVersion, activeFirmware, serverVersion, queueName, core, null);
            }
            catch (Exception exp)
            {
                writeEntryToLog("Error updating server with new component data: " + exp + " " + exp.Message, EventLogEntryType.Error);
            }
            finally
            {
                if (objNetworkDevice != null)
                {
                    ((IDisposable)objNetworkDevice).Dispose();
                }
            }
        }
        #endregion
        #region Misc COM objects ...................

        /// <summary>
        /// Tells the inventory server to reload its known device types. Called at startup and when
        /// NewComponentInfoFile is flagged. Failures are logged only.
        /// </summary>
        private static void updateComponentInventory()
        {
            IKnownDeviceTypes objTypeModels = null;
            try
            {             
                System.Type type = Type.GetTypeFromProgID("IntermecNetworkInfoServer.OidToDeviceType", true);
                objTypeModels = (IKnownDeviceTypes)ComHelpers.CreateRemoteInstance(type.GUID, "");
                objTypeModels.UpdateKnownDevices();
            }
            catch (Exception exp)
            {
                writeEntryToLog("Error Updating known device types: " + exp + " " + exp.Message, EventLogEntryType.Error);
            }
            finally
            {
                if (objTypeModels != null)
                {
                    ((IDisposable)objTypeModels).Dispose();
                }
            }
        }

        /// <summary>
        /// Reloads the known component-type-specific tools. Called at startup and when
        /// NewComponentTypeSpecificTool is flagged.
        /// </summary>
        private static void updateToolInventory()
        {
            IDeviceTypeSpecificTools objTools = null;
            try
            {               
                Type type = Type.GetTypeFromProgID("IntermecNetworkInfoServer.DeviceTypeSpecificTools", true);
                objTools = (IDeviceTypeSpecificTools)ComHelpers.CreateRemoteInstance(type.GUID, "");
                objTools.UpdateKnownTools();
            }
            catch (Exception exp)
            {
                writeEntryToLog("Error Updating tools: " + exp + " " + exp.Message, EventLogEntryType.Error);
            }
            finally
            {
                if (objTools != null)
                {
                    ((IDisposable)objTools).Dispose();
                }
            }
        }

        /// <summary>
        /// Reloads the known downloadable data files. Called at startup, when
        /// NewDownloadableSoftwareFiles is flagged, and before each requested discovery.
        /// </summary>
        private static void updateDataFileInventory()
        {
            IDragItems objDragItems = null;
            try
            {                
                Type type = Type.GetTypeFromProgID("IntermecNetworkInfoServer.DragItems", true);
                objDragItems = (IDragItems)ComHelpers.CreateRemoteInstance(type.GUID, "");
                objDragItems.UpdateKnownDragItems();
            }
            catch (Exception exp)
            {
                writeEntryToLog("Error Updating known data files: " + exp + " " + exp.Message, EventLogEntryType.Error);
            }
            finally
            {
                if (objDragItems != null)
                {
                    ((IDisposable)objDragItems).Dispose();
                }
            }
        }

        /// <summary>
        /// Reloads the known diagnostics. Called at startup and when NewDiagnostic is flagged.
        /// </summary>
        private static void updateDiagnosticsTable()
        {
            IDiagnosticInfo objDiagItems = null;
            try
            {
                Type type = Type.GetTypeFromProgID("IntermecNetworkInfoServer.DiagnosticInfo", true);
                objDiagItems = (IDiagnosticInfo)ComHelpers.CreateRemoteInstance(type.GUID, "");
                objDiagItems.UpdateKnownDiagnostics();
            }
            catch (Exception exp)
            {
                writeEntryToLog("Error Updating known diagnostic files: " + exp + " " + exp.Message, EventLogEntryType.Error);
            }
            finally
            {
                if (objDiagItems != null)
                {
                    ((IDisposable)objDiagItems).Dispose();
                }
            }
        }

        #endregion
        #endregion
        #region OnLogEventToSmartSystemLogger ...................

        /// <summary>
        /// Catch all callback for log events.  Can be generated from SQ connector, or any other component in UProv package (since smartsystems.dll it does not have to work with the Dynamic provisioning model).
        /// </summary>
        /// <param name="severity"></param>
        /// <param name="messageNumber"></param>
        /// <param name="functionName"></param>
        /// <param name="lineNumber"></param>
        /// <param name="systemReturnCode"></param>
        /// <param name="optArgArray"></param>
        /// <param name="indArray"></param>
        public void OnLogEventToSmartSystemLogger(int severity, int messageNumber,
            String functionName, int lineNumber, int systemReturnCode, Object optArgArray, Object indArray)
        {
            // The COM caller must pass string arrays or null. Any other array type makes the cast
            // throw before the try in logEventToSmartSystemLogger.
            string[] optArg = (string[])optArgArray;
            string[] indArg = (string[])indArray;
            logEventToSmartSystemLogger(severity, messageNumber,
                functionName, lineNumber, systemReturnCode, optArg, indArg);
        }

        /// <summary>
        /// Log an event by sending it to the SmartSystems logger.
        /// </summary>
        private void logEventToSmartSystemLogger(int severity, int messageNumber,
            String functionName, int lineNumber, int systemReturnCode, string[] optArgArray, string[] indArray)
        {
            try
            {
                // Send to the smartsystems device logger
                // Arguments to LogEvent:
                // String severity, String messageNumber, String functionName, String lineNumber, String systemReturnCode, Object optArray, Object indArray
                // severity - Values: INFO, WARN, ERROR
                // messageNumber - any integer.
                // FunctonName - Message name
                // Optional Arguments - Arguments used to complete the message "THIS EVENT OCCURRED REF {ARG1}".  {} brackes are not needed.
                // Index - a set of strings used to fill in the {}s in the optional argument.
                
                // Severity:
			//70 - Severity Severe Error
			//71 - Severity Fatal Error
			//72 - Severity Warning
			//73 - Severity Informational
			//74 - Severity Unknown

                ssApi.LogEvent(severity, messageNumber, functionName, lineNumber, systemReturnCode, optArgArray, indArray);
            }
            catch (Exception exp)
            {
                // Log error, do no send log since you may get an exception.
                writeEntryToLog("Exception while sending a log message to the SmartSystems logger.\n" + exp + "\n" + exp.Message, EventLogEntryType.Error);
            }
        }
        #endregion

        /// <summary>
        /// Entry point for triggering main Smart System key and event registration call.  This is done as an aysnchronous call.
        /// </summary>
        private void kickoffStartupTasks()
        {
            // Runs once per start on a pool thread. It refreshes inventories, marks every device
            // disconnected, connects, waits 15 s, then asks for discovery. Any exception ends the
            // sequence and is only logged.
            try
            {
				// Create event security settings and event
				EventWaitHandleSecurity eventSecurity = new EventWaitHandleSecurity();
				// Interactive users and Local Service get full control of the event, so other
				// processes (an interactive console among them) can wait on it.
				eventSecurity.AddAccessRule(
					new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
					EventWaitHandleRights.FullControl, AccessControlType.Allow)
					);
				eventSecurity.AddAccessRule(
					    new EventWaitHandleAccessRule( new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null),
					    EventWaitHandleRights.FullControl, AccessControlType.Allow));

                bool createdNew;
                // Manual reset and created unsignalled. If the named event already exists, it is
                // opened and createdNew is false. The Reset below then clears it in either case.
                eventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset,
						"Global\\IntermecIconInformationEvent", out createdNew, eventSecurity);

                // Holding the event reset while inventories reload tells waiters that component,
                // tool and data file lists are being updated. Set marks them ready.
                eventWaitHandle.Reset();
                // Update inventory using the COM class NetworkDevice
                updateComponentInventory();
                updateToolInventory();
                updateDataFileInventory();
                updateDiagnosticsTable();
                eventWaitHandle.Set();

                // Open connection to IQueue
                setComponentsToDisconnected();
                openConnectionToIQueue();
                // Let the Directory Task perform its discovery first
                Thread.Sleep(15000);
                requestIqueueDiscovery();
            }
            catch (System.Exception exp)
            {
                writeEntryToLog("Exception in kickoffStatupTasks: " + exp.ToString(), EventLogEntryType.Error);
            }
        }
        /// <summary>
        /// Signals the SS_DISCOVER event so that components report their asset data.
        /// </summary>
        private void requestIqueueDiscovery()
        {
              writeEntryToLog("Requesting Discovery...", EventLogEntryType.Information);
            // Asks every component to send its asset message. Replies arrive as Notify callbacks
            // on the asset group. ssApi must already be set, so this is only called after
            // openConnectionToIQueue.
            uint error = ssApi.SetEvent("SS_DISCOVER", DEFAULT_CONSOLE_CLIENT_NAME);
            if (error != 0)
            {
                writeEntryToLog("Error signaling SS_DISCOVER event: " + error, EventLogEntryType.Error);
            }
        }

        #region OBSOLATE ...................
        /// <summary>
        /// Requests every Ready-to-Work, Identity and Subsystems field, with empty values for the
        /// device to fill.
        /// </summary>
        private string getRefreshXmlStringOld()
        {
            // Send to every component, there is no way to specific tool AFIK (e.g. AK_USER, where Users Tool component name is AK_USER).
            string xml =
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                "\t<Subsystem Name=\"SS_Client\">\r\n" +
                "\t\t<Group Name=\"Ready-to-Work\">\r\n" +
                "\t\t\t<Field Name=\"State\"></Field>\r\n" +
                "\t\t\t<Field Name=\"Reason\"></Field>\r\n" +
                "\t\t\t<Field Name=\"Time\"></Field>\r\n" +
                "\t\t</Group>\r\n" +
                "\t\t<Group Name=\"Identity\">\r\n" +
                "\t\t\t<Field Name=\"Type\"></Field>\r\n" +
                "\t\t\t<Field Name=\"Family\"></Field>\r\n" +
                "\t\t\t<Field Name=\"Model\"></Field>\r\n" +
                "\t\t\t<Field Name=\"HardwareConfiguration\"></Field>\r\n" +
                "\t\t\t<Field Name=\"UniqueId\"></Field>\r\n" +
                "\t\t\t<Field Name=\"IqQueueName\"></Field>\r\n" +
                "\t\t\t<Field Name=\"IqCoreName\"></Field>\r\n" +
                "\t\t</Group>\r\n" +
                "\t\t<Group Name=\"Subsystems\" Instance=\"*\">\r\n" +
                "\t\t\t<Group Name=\"Item\" Instance=\"*\">\r\n" +
                "\t\t\t\t<Field Name=\"Value\"/>\r\n" +
                "\t\t\t</Group>\r\n" +
                "\t\t</Group>\r\n" +
                "\t</Subsystem>";
            return xml;
        }
        #endregion
        /// <summary>
        /// A "Set" of ForceAssetMsg=True makes the device send a full asset message, which then
        /// updates its record through the normal Notify path.
        /// </summary>
        private string getRefreshXmlString()
        {
            // To force IPB 5 to send an asset message, perform a 'Set' with the ForceAssetMsg field
            string xml =
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\t\t\r\n" +
                "<Subsystem Name=\"SS_Client\">\r\n" +
                "\t<Field Name=\"ForceAssetMsg\">True</Field>\r\n" +
                "</Subsystem>";
		return (xml);
        }


        #region License Manager processor parsing ...................

        /// <summary>
        /// Set all component records in the database to disconnected.
        /// </summary>
        private void setComponentsToDisconnected()
        {
            INetworkDevice5 objNetworkDevice = null;
            try
            {
                objNetworkDevice = (INetworkDevice5)ComHelpers.CreateRemoteInstance(typeNetworkDevice.GUID, null);
                objNetworkDevice.SetAllDevicesToDisconnected();
            }
            catch (Exception exp)
            {
                writeEntryToLog("Error setting all components to disconnected: " + exp + " " + exp.Message, EventLogEntryType.Error);
            }
            finally
            {
                if (objNetworkDevice != null)
                {
                    ((IDisposable)objNetworkDevice).Dispose();
                }
            }
        }

        /// <summary>
        /// Parse the asset message sent from the license server processor (SS_LIC_MNGR)
        /// </summary>
        /// <param name="eventData">Asset message from the client.</param>
        /// <param name="componentName">The component name in the asset message (should be SS_LIC_MNGR)</param>
        /// <param name="deviceName">The device - should be localhost.</param>
        private void parseLicenseServerInfo(string eventData, string componentName, string deviceName)
        {
            // Loadn up the xml doc
            XmlDocument mainXmlDoc = new XmlDocument();
            // External DTDs and entities in the license message are not resolved.
            mainXmlDoc.XmlResolver = null;
            mainXmlDoc.LoadXml(eventData);

            // Select the DataSetLicenseVault node, all 'VaultLicense' objects are children of this.
            XmlNode licenseVaultNode = mainXmlDoc.SelectSingleNode("//Group[@Name='DataSetLicenseVault']");

            if (licenseVaultNode != null)
            {
                List<string> licensesInCurrentAsset = new List<string>();

                // Get a list of all the license vault objects.
                XmlNodeList licenseVaultList = licenseVaultNode.SelectNodes("//Group[@Name='VaultLicense']");
                foreach (XmlNode licenseNode in licenseVaultList)
                {
                    try
                    {
                        // Create an xml doc that only has the license information.
                        XmlDocument licenseDocument = new XmlDocument();
                        // Each license is copied into its own document so that the "//" searches
                        // below only see that license's fields.
                        licenseDocument.LoadXml(licenseNode.OuterXml);

                        // Parse out the license info, use this to call the logic that will build the icon.
                        XmlNode nameNode = licenseDocument.SelectSingleNode("//Field[@Name='ProductName']");
                        // A missing field makes its node null and throws. The catch skips that
                        // license, leaving it off the list, so the removal step below deletes it
                        // from the database.
                        string licenseName = nameNode.InnerText;

                        XmlNode maintenance = licenseDocument.SelectSingleNode("//Field[@Name='Maintenance']");
                        string maintenanceString = maintenance.InnerText;

                        XmlNode totalQuantity = licenseDocument.SelectSingleNode("//Field[@Name='TotalQuantity']");
                        string total = totalQuantity.InnerText;

                        XmlNode availableQuantity = licenseDocument.SelectSingleNode("//Field[@Name='AvailableQuantity']");
                        string available = availableQuantity.InnerText;

                        XmlNode hideNode = licenseDocument.SelectSingleNode("//Field[@Name='Hide']");
                        string hide = hideNode.InnerText;

                        if (licenseName != null && maintenanceString != null && total != null && available != null && hide != null)
                        {
                            // The license server message supplies no version, expiration or
                            // description, so these are stored empty.
                            string versionString = string.Empty;
                            string expirationString = string.Empty;
                            string descriptionString = string.Empty;
                            int lastLicenseManagerServerUpdateStatus = getStatusValueFromMaintenanceString(maintenanceString);
                            // Quantities must be integer text, and Hide must be "True" or "False"
                            // (any case). Anything else throws and the license is skipped as
                            // described above.
                            int totalValue = Convert.ToInt32(total);
                            int availableValue = Convert.ToInt32(available);
                            bool hiddenValue = Convert.ToBoolean(hide);

                            updateLicense(licenseName, versionString, expirationString, maintenanceString, totalValue,
                                availableValue, hiddenValue, descriptionString, lastLicenseManagerServerUpdateStatus);

                            // Keep track of all the current licenses.  This will be used to delete licenses not present in the asset message.
                            licensesInCurrentAsset.Add(licenseName);
                        }
                        else
                        {
                            string message = "A license vault entry did not provide enough information to be displayed.";
                            writeEntryToLog(message, EventLogEntryType.Warning);
                        }
                    }
                    catch (Exception exp)
                    {
                        string message = "Error parsing a license vault icon entry from the license server asset message: " + exp;
                        writeEntryToLog(message, EventLogEntryType.Error);
                    }
                }

                // Remove all licenses in the database that no longer exist.
                removeLicensesNotInAssetMessage(licensesInCurrentAsset.ToArray());
            }
        }

        /// <summary>
        /// Remove all licenses in the database that do not exist in the asset message.  This is used when
        /// a license is removed from the license server.  Remove all licenses not currently in the
        /// Licenses table.
        /// </summary>
        /// <param name="licensesInAsset">The licenses currently in the asset message from the license server.</param>
        private void removeLicensesNotInAssetMessage(string[] licensesInAsset)
        {
            ILicenses objLicense = null;
            try
            {             
                Type type = Type.GetTypeFromProgID("IntermecNetworkInfoServer.Licenses", true);
                objLicense = (ILicenses)ComHelpers.CreateRemoteInstance(type.GUID, "");
                objLicense.RemoveLicensesNotInCurrentList(licensesInAsset);
            }
            catch (Exception exp)
            {
                writeEntryToLog("Error removing licenses not in latest license server asset message:\r\n" + exp, EventLogEntryType.Error);
            }
            finally
            {
                if (objLicense != null)
                {
                    ((IDisposable)objLicense).Dispose();
                }
            }
        }

        /// <summary>
        /// Get the status code for a given maintenace string.
        /// </summary>
        /// <param name="maintenance">Maintenance string obtained from an asset message from the license
        /// manager server.</param>
        /// <returns>An integer code representing the status, or 0 if the string is not recognized.</returns>
        private int getStatusValueFromMaintenanceString(string maintenance)
        {
            // Case-insensitive. "active" gives 3, "expired" gives 1, any text starting with
            // "expires" gives 2, and anything else gives 0. For example, "Expires in 30 days"
            // gives 2.
            int result = 0;

            if (maintenance.ToLower() == "active")
            {
                result = 3;
            }
            else if (maintenance.ToLower() == "expired")
            {
                result = 1;
            }
            else if (maintenance.ToLower().StartsWith("expires"))
            {
                result = 2;
            }
            return result;
        }

        /// <summary>
        /// Direct call the the LicenseDatabase.UpdateLicense() method.
        /// </summary>
        private void updateLicense(string feature, string version, string expiration, string maintenance, int total, int available, bool hidden, string description, int status)
        {
            // Opens a fresh Licenses COM instance for each license. A failure is logged and does
            // not stop the other licenses.
            ILicenses objLicense = null;
            try
            {
                Type type = Type.GetTypeFromProgID("IntermecNetworkInfoServer.Licenses", true);
                objLicense = (ILicenses)ComHelpers.CreateRemoteInstance(type.GUID, "");
                objLicense.UpdateLicense(feature, version, expiration, maintenance, total,
                        available, hidden, description, status);
            }
            catch (Exception exp)
            {
                writeEntryToLog("Error Updating a license: " + exp + " " + exp.Message, EventLogEntryType.Error);
            }
            finally
            {
                if (objLicense != null)
                {
                    ((IDisposable)objLicense).Dispose();
                }
            }
        }
        #endregion
        #endregion
    }
}
