/*
 * Redirects the static key paths read by DentrixHelper and EasyDentalHelper to keys under Root for
 * the life of one instance, and offers static helpers to write, read and delete values. Field
 * initializers capture the old paths before the constructor swaps them, and Dispose restores them
 * before deleting the tree. All work under Root uses the 32-bit view of the machine hive.
 */
using System;
using Microsoft.Win32;
using RallaLin.Shared.Helpers;

namespace RallaLin.Tests
{
    /// <summary>
    /// Points DentrixHelper.DtxKey and EasyDentalHelper.EzdKey at keys of the test's own and removes
    /// them, with anything else written under Root, on Dispose.
    /// </summary>
    internal sealed class TestRegistry : IDisposable
    {
        public const string Root = @"SOFTWARE\RallaLinTests";
        /// <summary>
        /// Field initializers run before the constructor body, so these hold the key paths as they
        /// were before the redirect.
        /// </summary>
        private readonly string _dtxKey = DentrixHelper.DtxKey;
        private readonly string _ezdKey = EasyDentalHelper.EzdKey;

        public TestRegistry()
        {
            // Removes any tree left behind by an earlier run, so stale values cannot leak into
            // this test.
            DeleteTree(Root);
            DentrixHelper.DtxKey = Root + @"\Dentrix";
            EasyDentalHelper.EzdKey = Root + @"\Easy Dental";
        }

        public void Dentrix(string subKey, string name, object value) => Set(DentrixHelper.DtxKey + "\\" + subKey, name, value);

        public void EasyDental(string name, object value) => Set(EasyDentalHelper.EzdKey + @"\General", name, value);

        public static void Set(string keyPath, string name, object value)
        {
            // CreateSubKey creates every missing key along the path before the value is set.
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var key = root.CreateSubKey(keyPath))
            {
                key.SetValue(name, value);
            }
        }

        public static object Get(string keyPath, string name)
        {
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var key = root.OpenSubKey(keyPath))
            {
                // A missing key gives null instead of an exception.
                return key?.GetValue(name);
            }
        }

        /// <summary>
        /// The machine hive in its default view, where the service keys live.
        /// </summary>
        public static object GetMachine(string keyPath, string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                return key?.GetValue(name);
            }
        }

        /// <summary>
        /// The false argument makes a missing key a no-op instead of an error.
        /// </summary>
        public static void DeleteMachineTree(string keyPath) => Registry.LocalMachine.DeleteSubKeyTree(keyPath, false);

        public static void DeleteTree(string keyPath)
        {
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                root.DeleteSubKeyTree(keyPath, false);
            }
        }

        public void Dispose()
        {
            DentrixHelper.DtxKey = _dtxKey;
            EasyDentalHelper.EzdKey = _ezdKey;
            DeleteTree(Root);
        }
    }
}
