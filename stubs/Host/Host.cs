// Stand-in for Windows' service control manager and COM class registry.
// mono Host.exe TrapService.exe: runs the service assembly's Main, whose ServiceBase.Run hands the
// services to this host, starts them (OnStart) and stops them (OnStop) on Ctrl+C or when
// ServiceController.Stop() names them. COM activation reaches the stand-in classes of the libraries
// registered below (each class with its own [Guid]); the patches that make Mono do so are Install's.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using HarmonyLib;
using Mono.Unix;
using Mono.Unix.Native;

namespace Host
{
    public static class Host
    {
        private const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);
        // The COM servers registered on this machine: stand-in assemblies beside the host.
        private static readonly string[] comLibraries = { "IntermecNetworkInfoServer", "IntermecNotifications" };
        private static readonly List<ServiceBase> running = new List<ServiceBase>();
        private static readonly object stopGate = new object();
        private static Harmony harmony;

        public static void Main(string[] args)
        {
            Install();
            // Ctrl+C (SIGINT) or SIGTERM stops the services.
            UnixSignal[] signals = { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            Thread stopper = new Thread(delegate ()
            {
                UnixSignal.WaitAny(signals);
                ServiceBase[] services;
                lock (running)
                {
                    services = running.ToArray();
                }
                foreach (ServiceBase service in services)
                    Stop(service.ServiceName);
            });
            stopper.IsBackground = true;
            stopper.Start();
            Start(args[0]);
            lock (running)
            {
                while (running.Count > 0)
                    Monitor.Wait(running);
            }
        }

        /// <summary>
        /// Patches Mono so that COM activation, ServiceController.Stop and the event log's size policy
        /// reach this host. Idempotent; call it before any code that uses them is compiled.
        /// </summary>
        public static void Install()
        {
            lock (stopGate)
            {
                if (harmony != null)
                    return;
                harmony = new Harmony("stubs.host");
                patch(typeof(Type).GetMethod("GetTypeFromProgID", new[] { typeof(string), typeof(bool) }), "typeFromProgId");
                patch(typeof(Type).GetMethod("GetTypeFromCLSID", new[] { typeof(Guid), typeof(string), typeof(bool) }), "typeFromClsid");
                patch(typeof(Marshal).GetMethod("ReleaseComObject"), "releaseComObject");
                patch(typeof(ServiceController).GetMethod("Stop", Type.EmptyTypes), "stopService");
                patch(typeof(EventLog).GetProperty("MaximumKilobytes").GetSetMethod(), "skip");
                patch(typeof(EventLog).GetMethod("ModifyOverflowPolicy"), "skip");
            }
        }

        /// <summary>
        /// Loads the service assembly and runs its Main; the services that it hands to
        /// ServiceBase.Run are started.
        /// </summary>
        public static void Start(string assemblyPath)
        {
            Install();
            Action<ServiceBase[]> run = delegate (ServiceBase[] services)
            {
                foreach (ServiceBase service in services)
                {
                    invoke(service, "OnStart", new object[] { new string[0] });
                    lock (running)
                    {
                        running.Add(service);
                    }
                }
            };
            FieldInfo runService = typeof(ServiceBase).GetField("RunService", BindingFlags.Static | BindingFlags.NonPublic);
            runService.SetValue(null, Delegate.CreateDelegate(runService.FieldType, run.Target, run.Method));
            MethodInfo main = Assembly.LoadFrom(assemblyPath).EntryPoint;
            main.Invoke(null, main.GetParameters().Length == 0 ? null : new object[] { new string[0] });
        }

        /// <summary>
        /// Stops the running service of that name (OnStop); nothing when there is none.
        /// </summary>
        public static void Stop(string serviceName)
        {
            lock (stopGate)
            {
                ServiceBase service;
                lock (running)
                {
                    service = running.Find(s => s.ServiceName == serviceName);
                }
                if (service == null)
                    return;
                invoke(service, "OnStop", null);
                lock (running)
                {
                    running.Remove(service);
                    Monitor.PulseAll(running);
                }
            }
        }

        public static bool IsRunning(string serviceName)
        {
            lock (running)
            {
                return running.Exists(s => s.ServiceName == serviceName);
            }
        }

        private static void invoke(ServiceBase service, string method, object[] arguments)
        {
            typeof(ServiceBase).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, arguments);
        }

        private static void patch(MethodBase original, string prefix)
        {
            harmony.Patch(original, new HarmonyMethod(typeof(Host).GetMethod(prefix, BindingFlags.Static | BindingFlags.NonPublic)));
        }

        private static Type findClass(Predicate<Type> match)
        {
            foreach (string library in comLibraries)
                foreach (Type type in Assembly.Load(library).GetTypes())
                    if (type.IsClass && type.IsDefined(typeof(GuidAttribute), false) && match(type))
                        return type;
            return null;
        }

        private static bool typeFromProgId(string __0, bool __1, ref Type __result)
        {
            __result = findClass(type => Marshal.GenerateProgIdForType(type) == __0);
            if (__result == null && __1)
                throw new COMException("Class not registered: " + __0, REGDB_E_CLASSNOTREG);
            return false;
        }

        private static bool typeFromClsid(Guid __0, bool __2, ref Type __result)
        {
            __result = findClass(type => type.GUID == __0);
            if (__result == null && __2)
                throw new COMException("Class not registered: " + __0, REGDB_E_CLASSNOTREG);
            return false;
        }

        private static bool releaseComObject(object __0, ref int __result)
        {
            __result = 0;
            return Marshal.IsComObject(__0);
        }

        // Like the service control manager, the stop runs apart from the caller. The name comes from
        // the controller's field _name, since Mono's ServiceName getter is not implemented.
        private static bool stopService(string ____name)
        {
            new Thread(delegate () { Stop(____name); }).Start();
            return false;
        }

        private static bool skip()
        {
            return false;
        }
    }
}
