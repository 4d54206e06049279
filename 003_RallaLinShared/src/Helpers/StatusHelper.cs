/*
 * Sends a message both to the console and to the WPF-bound status state in
 * StaticVariables.StatusVars: either replacing OptionalStatusLine or adding to ListLog. The update
 * is queued on the application dispatcher at Background priority, so it runs after pending input
 * and rendering work. The synchronous variants return without waiting, while the async ones
 * complete once the dispatcher has applied the change.
 */
using RallaLin.Shared.Variables;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace RallaLin.Shared.Helpers
{
    public static class StatusHelper
    {
        public static void ShowOnStatusLine(string message)
        {
            Console.WriteLine(message);
            // Not awaited: a later call can be queued before this one runs, but the dispatcher
            // keeps queue order at equal priority.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                StaticVariables.StatusVars.OptionalStatusLine = message;
            }, DispatcherPriority.Background);
        }

        public static async Task ShowOnStatusLineAsync(string message)
        {
            Console.WriteLine(message);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                StaticVariables.StatusVars.OptionalStatusLine = message;
            }, DispatcherPriority.Background);
        }

        public static async Task AddLineAsync(string message)
        {
            Console.WriteLine(message);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                StaticVariables.StatusVars.ListLog.Add(message);
            }, DispatcherPriority.Background);
        }

        public static void AddLine(string message)
        {
            Console.WriteLine(message);
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                StaticVariables.StatusVars.ListLog.Add(message);
            }, DispatcherPriority.Background);
        }

        public static async Task AddLineToTopAsync(string message)
        {
            Console.WriteLine(message);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Inserting at index 0 keeps the newest entry first, whereas AddLine appends at
                // the end.
                StaticVariables.StatusVars.ListLog.Insert(0, message);
            }, DispatcherPriority.Background);
        }

        public static void AddLineToTop(string message)
        {
            Console.WriteLine(message);
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                StaticVariables.StatusVars.ListLog.Insert(0, message);
            }, DispatcherPriority.Background);
        }
    }
}
