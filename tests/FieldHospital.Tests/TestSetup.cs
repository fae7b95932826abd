/*
 * Returns the game's static state to its start between tests. FreshGameAttribute applies to every
 * test in the assembly, and parallel runs are off. A module initializer snapshots the game
 * assembly's writable static fields that hold null, a value type, a string or a delegate. Before
 * each test the random generator is seeded. After it, the loop is reset, the snapshot written
 * back, events reachable from statics emptied and each Singleton<T>._instance cleared, and pause
 * state, player preferences, FSM temp data and players are flushed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Base;
using Base.Events;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Sdk;

// The stand-in player loop is one static engine: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: FieldHospital.Tests.FreshGame]

namespace FieldHospital.Tests
{
    // Each test is one play session. After it, the session ends as a quit game's would: the scene goes, and what
    // the game holds in statics (event subscribers, singletons, pause markers, flags and caches) and its player
    // preferences are as at a first start.
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class FreshGameAttribute : BeforeAfterTestAttribute
    {
        /// <summary>
        /// The game assembly is found through GameSave; only its types are scanned and cleared.
        /// </summary>
        private static readonly Assembly Game = typeof(GameSave).Assembly;
        /// <summary>
        /// Pairs of field and boxed start value, taken once at load and written back after every
        /// test.
        /// </summary>
        private static List<KeyValuePair<FieldInfo, object>> _startValues;

        /// <summary>
        /// Runs when the test module loads, before any test, and so before any test changes a
        /// static.
        /// </summary>
        [ModuleInitializer]
        internal static void TakeStartValues()
        {
            _startValues = new List<KeyValuePair<FieldInfo, object>>();
            // Open generic types are skipped, as their static fields cannot be read without type
            // arguments.
            foreach (Type type in Game.GetTypes().Where(t => !t.ContainsGenericParameters))
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Constants and readonly fields cannot be set back, so they are left out.
                    if (field.IsLiteral || field.IsInitOnly)
                    {
                        continue;
                    }
                    object value = null;
                    try
                    {
                        // Reading a static runs the type's static constructor; a type whose
                        // constructor throws is skipped.
                        value = field.GetValue(null);
                    }
                    catch (TypeInitializationException)
                    {
                        continue;
                    }
                    // Values and unset references start over; a delegate field keeps its no-op start handler.
                    if (value == null || field.FieldType.IsValueType || field.FieldType == typeof(string) || value is Delegate)
                    {
                        // Other non-null references are not recorded, so this snapshot does not
                        // restore them.
                        _startValues.Add(new KeyValuePair<FieldInfo, object>(field, value));
                    }
                }
            }
        }

        // Each session draws the same random numbers (the engine seeds them from the clock), so a test's outcome
        // does not hang on the moment it starts.
        public override void Before(MethodInfo methodUnderTest)
        {
            UnityEngine.Random.InitState(1);
        }

        public override void After(MethodInfo methodUnderTest)
        {
            // The loop is reset first, so the scene is gone before statics are rewritten.
            PlayerLoop.Reset();
            foreach (KeyValuePair<FieldInfo, object> start in _startValues)
            {
                start.Key.SetValue(null, start.Value);
            }
            // Reference equality visits each object once even if it overrides Equals, and stops
            // cycles between holders.
            HashSet<object> seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
            foreach (Type type in Game.GetTypes().Where(t => !t.ContainsGenericParameters))
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Readonly fields are followed here too: their objects are emptied in place
                    // rather than replaced.
                    if (!field.IsLiteral)
                    {
                        ClearEvents(field.GetValue(null), seen, 0);
                    }
                }
                foreach (PropertyInfo property in type.GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // A static property is followed only when it has a getter, no index parameters
                    // and returns an EventsHolder.
                    if (property.GetIndexParameters().Length == 0 && property.GetMethod != null && typeof(EventsHolder).IsAssignableFrom(property.PropertyType))
                    {
                        ClearEvents(property.GetValue(null), seen, 0);
                    }
                }
                // Each class type is tried as the argument of Singleton<>.
                ResetSingleton(typeof(Singleton<>), type);
            }
            GameSpeedManager.UnpauseTotal();
            UnityEngine.PlayerPrefs.DeleteAll();
            FSM.TempData.Clear();
            PlayersManager.FlushPlayers();
        }

        // An event's subscribers and last parameters go; so do those of the holders of events (FieldHospital.Events).
        private static void ClearEvents(object value, HashSet<object> seen, int depth)
        {
            // Stops at null, past depth 4 (a static field is depth 0), on objects from other
            // assemblies, on delegates and on objects already seen.
            if (value == null || depth > 4 || value.GetType().Assembly != Game || value is Delegate || !seen.Add(value))
            {
                return;
            }
            bool isEvent = value is EventBase;
            // Only events and holders are entered: an EventBase, an EventsHolder, or a game type
            // with Holder in its full name.
            if (!isEvent && !(value is EventsHolder) && !value.GetType().FullName.Contains("Holder"))
            {
                return;
            }
            // Walks the class chain, so the private fields of base event classes are reached too.
            for (Type t = value.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object member = field.GetValue(value);
                    if (isEvent)
                    {
                        // In an event, lists are emptied and EventSubscribers collections are
                        // cleared through their Clear method. Other writable fields are set to
                        // their default; readonly fields of neither kind stay as they are.
                        if (member is IList list)
                        {
                            list.Clear();
                        }
                        else if (member != null && member.GetType().Name.StartsWith("EventSubscribers"))
                        {
                            member.GetType().GetMethod("Clear").Invoke(member, null);
                        }
                        else if (!field.IsInitOnly)
                        {
                            field.SetValue(value, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
                        }
                    }
                    else
                    {
                        // In a holder, each field's value is followed one level deeper.
                        ClearEvents(member, seen, depth + 1);
                    }
                }
            }
        }

        private static void ResetSingleton(Type singleton, Type type)
        {
            // Structs, interfaces and abstract classes are not tried.
            if (!type.IsClass || type.IsAbstract)
            {
                return;
            }
            Type closed;
            try
            {
                closed = singleton.MakeGenericType(type);
            }
            catch (ArgumentException)
            {
                // A type that breaks Singleton<>'s generic constraints makes MakeGenericType throw
                // ArgumentException, and is skipped.
                return;
            }
            // Nulls the closed type's private static _instance field, dropping the instance held
            // from the test.
            closed.GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        }
    }
}
