using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input.StylusPlugIns;

namespace CalmeFen.Ink
{
    /// <summary>
    /// Shared helper for suppressing the <see cref="InkCanvas"/>'s built-in
    /// dynamic-ink renderer.  The canvas's <see cref="StylusPlugInCollection"/>
    /// is read via reflection, which lets callers add / remove their own
    /// <see cref="StylusPlugIn"/> instances, stop and remove the built-in
    /// dynamic renderers, remove every plugin, or describe the current
    /// plugin list for trace output.
    /// </summary>
    public static class InkCanvasBuiltInDynamicInkSuppressor
    {
        /// <summary>
        /// Resolved <c>StylusPlugIns</c> property info.  Kept as a static so
        /// the reflection cost is paid exactly once at first use.  If the
        /// property cannot be resolved this is <c>null</c> and the helper's
        /// methods do nothing rather than crashing the rest of the pipeline.
        /// </summary>
        private static readonly PropertyInfo? StylusPlugInsProperty = ResolveStylusPlugInsProperty();

        private static PropertyInfo? ResolveStylusPlugInsProperty()
        {
            // The first type that yields the property wins. InkCanvas is tried first, and the base
            // types follow in case the lookup on the derived type does not return the member.
            foreach (Type t in new[]
            {
                typeof(InkCanvas),
                typeof(UIElement),
                typeof(FrameworkElement),
            })
            {
                PropertyInfo? prop = t.GetProperty(
                    "StylusPlugIns",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (prop != null)
                {
                    return prop;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds a <see cref="StylusPlugIn"/> to the canvas's
        /// <see cref="StylusPlugInCollection"/>.  Does nothing if the
        /// collection or its <c>Add</c> method can't be resolved.
        /// </summary>
        public static void AddStylusPlugIn(InkCanvas canvas, StylusPlugIn? plugIn)
        {
            // Null arguments are a silent no-op, not an exception.
            if (canvas == null || plugIn == null)
            {
                return;
            }
            if (StylusPlugInsProperty == null)
            {
                return;
            }
            object? collection;
            try
            {
                // A failing property read is logged, and nothing is added.
                collection = StylusPlugInsProperty.GetValue(canvas);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(
                    "[InkCanvasBuiltInDynamicInkSuppressor] StylusPlugInsProperty.GetValue threw (Add): " + ex.Message);
                return;
            }
            if (collection == null)
            {
                return;
            }
            // The lookup requires a single StylusPlugIn parameter, so no overload with another
            // signature can be picked.
            MethodInfo? addMethod = collection.GetType().GetMethod(
                "Add",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new[] { typeof(StylusPlugIn) },
                null);
            if (addMethod == null)
            {
                return;
            }
            try
            {
                // Exceptions from Add are logged and swallowed, so callers cannot tell whether the
                // plugin was attached.
                addMethod.Invoke(collection, new object[] { plugIn });
            }
            catch (Exception ex)
            {
                Trace.WriteLine(
                    "[InkCanvasBuiltInDynamicInkSuppressor] StylusPlugIns.Add invoke threw: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes a previously-added <see cref="StylusPlugIn"/>.
        /// Exceptions thrown by the <c>Remove</c> invocation are logged
        /// and swallowed.
        /// </summary>
        public static void RemoveStylusPlugIn(InkCanvas canvas, StylusPlugIn? plugIn)
        {
            if (canvas == null || plugIn == null)
            {
                return;
            }
            if (StylusPlugInsProperty == null)
            {
                return;
            }
            // If the collection is null or has no matching Remove, removeMethod stays null and the
            // invoke below does nothing.
            object? collection = StylusPlugInsProperty.GetValue(canvas);
            MethodInfo? removeMethod = collection?.GetType().GetMethod(
                "Remove",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new[] { typeof(StylusPlugIn) },
                null);
            try
            {
                removeMethod?.Invoke(collection, new object[] { plugIn });
            }
            catch (Exception ex)
            {
                Trace.WriteLine(
                    "[InkCanvasBuiltInDynamicInkSuppressor] StylusPlugIns.Remove invoke threw: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops the canvas's currently-rendered dynamic ink and removes
        /// every dynamic-renderer plugin from the canvas's plugin collection.
        /// </summary>
        public static void TryStop(InkCanvas canvas)
        {
            if (canvas == null)
            {
                return;
            }

            // Step 1: Stop the canvas's DynamicRenderer via reflection.
            try
            {
                // Step 1 runs while the renderer is still attached. If it fails, the failure is
                // only logged and the sweep below still runs.
                object? dynRend = typeof(InkCanvas)
                    .GetProperty("DynamicRenderer",
                                 BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.GetValue(canvas);
                dynRend?.GetType()
                    .GetMethod("Stop",
                               BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                               null,
                               Type.EmptyTypes,
                               null)
                    ?.Invoke(dynRend, null);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(
                    "[InkCanvasBuiltInDynamicInkSuppressor] DynamicRenderer.Stop reflection failed: " + ex.Message);
            }

            // Step 2: Sweep the StylusPlugInCollection for any item whose
            // type name contains "DynamicRenderer" and remove each one.
            try
            {
                object? collection = StylusPlugInsProperty?.GetValue(canvas);
                // An unresolved property yields null here, so only Step 1 takes effect and nothing
                // is logged.
                if (collection is not IEnumerable items)
                {
                    return;
                }
                // Matches are collected first and removed afterwards, because removing items while
                // enumerating the collection could invalidate the enumerator.
                var toRemove = new List<StylusPlugIn>();
                foreach (object? plugItem in items)
                {
                    // Matching is an ordinal, case-sensitive substring test on the runtime type
                    // name, so any plugin whose name contains "DynamicRenderer" is removed,
                    // including one added through AddStylusPlugIn. A renderer subclass with a
                    // different name is kept.
                    if (plugItem is StylusPlugIn plug
                        && plug.GetType().Name.IndexOf("DynamicRenderer", StringComparison.Ordinal) >= 0)
                    {
                        toRemove.Add(plug);
                    }
                }
                MethodInfo? removeMethod = collection.GetType()
                    .GetMethod("Remove",
                               BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                               null,
                               new[] { typeof(StylusPlugIn) },
                               null);
                foreach (StylusPlugIn plug in toRemove)
                {
                    // Each removal has its own try, so one failing plugin does not stop the rest
                    // from being removed.
                    try { removeMethod?.Invoke(collection, new object[] { plug }); }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(
                            "[InkCanvasBuiltInDynamicInkSuppressor] per-plugin Remove invoke threw: "
                            + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(
                    "[InkCanvasBuiltInDynamicInkSuppressor] DynamicRenderer plugin sweep reflection failed: "
                    + ex.Message);
            }
        }

        /// <summary>
        /// Human-readable description of the canvas's current
        /// <see cref="StylusPlugInCollection"/> for trace output, e.g.
        /// <c>plugins=SuppressPlug:en=False,DynamicRenderer:en=True</c>.
        /// </summary>
        public static string Describe(InkCanvas canvas)
        {
            if (canvas == null)
            {
                return "(null)";
            }
            try
            {
                object? collection = StylusPlugInsProperty?.GetValue(canvas);
                if (collection is not IEnumerable items)
                {
                    return "plugins=(unreadable)";
                }
                var parts = new List<string>();
                foreach (object? plugItem in items)
                {
                    if (plugItem is StylusPlugIn plug)
                    {
                        // Each entry has the form TypeName:en=Enabled, for example
                        // "DynamicRenderer:en=True".
                        parts.Add(plug.GetType().Name + ":en=" + plug.Enabled);
                    }
                }
                // An empty collection gives "plugins=none", which keeps it distinct from
                // "plugins=(unreadable)".
                return parts.Count == 0 ? "plugins=none" : "plugins=" + string.Join(",", parts);
            }
            catch (Exception ex)
            {
                // Describe never throws. Reflection failures become part of the returned text, for
                // example "plugins=EX:" followed by the message.
                return "plugins=EX:" + ex.Message;
            }
        }

        /// <summary>
        /// Removes every plugin in the canvas's collection.  Returns the
        /// count of plugins found for removal.
        /// </summary>
        public static int RemoveAll(InkCanvas canvas)
        {
            // Returns 0 both when there is nothing to remove and when the property could not be
            // resolved.
            if (canvas == null || StylusPlugInsProperty == null)
            {
                return 0;
            }
            try
            {
                object? collection = StylusPlugInsProperty.GetValue(canvas);
                if (collection is not IEnumerable items)
                {
                    return 0;
                }
                // Snapshot of the plugins, for the same reason as in TryStop: the collection is
                // not modified while it is being enumerated.
                var copy = new List<StylusPlugIn>();
                foreach (object? plugItem in items)
                {
                    if (plugItem is StylusPlugIn plug)
                    {
                        copy.Add(plug);
                    }
                }
                MethodInfo? removeMethod = collection.GetType()
                    .GetMethod("Remove",
                               BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                               null,
                               new[] { typeof(StylusPlugIn) },
                               null);
                foreach (StylusPlugIn plug in copy)
                {
                    try { removeMethod?.Invoke(collection, new object[] { plug }); }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(
                            "[InkCanvasBuiltInDynamicInkSuppressor] RemoveAll item threw: "
                            + ex.Message);
                    }
                }
                // This is the number of plugins found, not the number removed. It still counts
                // plugins whose Remove threw, and all of them if no Remove method was found.
                return copy.Count;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(
                    "[InkCanvasBuiltInDynamicInkSuppressor] RemoveAll failed: " + ex.Message);
                return 0;
            }
        }
    }
}
