// Stand-in for the Glide tweening library (the project's modified fork), which no package registry
// serves. Written from the project's call sites: a Tweener moves the target's fields and properties
// (public or not, int or float or any other convertible number) from their values when the tween
// is made to the given end values, with an easing, as Update(seconds) advances it.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Glide
{
    /// <summary>
    /// Owns a set of tweens and advances them in Update.
    /// </summary>
    public class Tweener
    {
        private readonly List<Tween> _tweens = new List<Tween>();

        // Tweens made since the last Update; Cancel leaves them be, so a caller can start a tween,
        // cancel the ones running and start another in the same frame.
        private readonly List<Tween> _added = new List<Tween>();

        /// <summary>
        /// True while any tween, delayed or running, is pending.
        /// </summary>
        public bool IsTweening { get; private set; }

        /// <summary>
        /// Tweens the members of target named in dests toward the values held there. A null target
        /// or null dests gives a tween that only times.
        /// </summary>
        public Tween Tween<T>(T target, object dests, float duration, float delay = 0f) where T : class
        {
            Tween tween = new Tween(this, duration, delay);
            if (target != null && dests != null)
            {
                foreach (MemberInfo source in ReadableMembers(dests.GetType()))
                {
                    MemberInfo member = FindMember(target.GetType(), source.Name);
                    if (member == null)
                        continue;

                    try
                    {
                        double start = Convert.ToDouble(GetValue(member, target));
                        double end = Convert.ToDouble(GetValue(source, dests));
                        tween.AddVar(new TweenVar(target, member, start, end));
                    }
                    catch (InvalidCastException)
                    {
                        // A member that is not a number is not tweened.
                    }
                }
            }

            Add(tween);
            return tween;
        }

        /// <summary>
        /// A tween with nothing to move: its callbacks fire after delay and duration.
        /// </summary>
        public Tween Timer(float duration, float delay = 0f)
        {
            Tween tween = new Tween(this, duration, delay);
            Add(tween);
            return tween;
        }

        /// <summary>
        /// Advances every pending tween by elapsedSeconds.
        /// </summary>
        public void Update(float elapsedSeconds)
        {
            _added.Clear();

            // Callbacks may add or cancel tweens, so walk a copy.
            foreach (Tween tween in _tweens.ToArray())
            {
                if (!tween.Removed)
                    tween.Update(elapsedSeconds);
            }

            UpdateIsTweening();
        }

        /// <summary>
        /// Stops every tween where it is, but those made since the last Update. No OnComplete runs.
        /// </summary>
        public void Cancel()
        {
            foreach (Tween tween in _tweens.ToArray())
            {
                if (!_added.Contains(tween))
                    tween.Cancel();
            }
            UpdateIsTweening();
        }

        /// <summary>
        /// Moves every tween to its end values and runs its OnComplete.
        /// </summary>
        public void CancelAndComplete()
        {
            foreach (Tween tween in _tweens.ToArray())
                tween.CancelAndComplete();
            UpdateIsTweening();
        }

        /// <summary>
        /// Stops the named members in every tween; only the names in varsToCancel count. A tween
        /// left with nothing to move is cancelled.
        /// </summary>
        public void VarBulkCancel(object varsToCancel)
        {
            if (varsToCancel == null)
                return;

            List<string> names = new List<string>();
            foreach (MemberInfo member in ReadableMembers(varsToCancel.GetType()))
                names.Add(member.Name);

            foreach (Tween tween in _tweens.ToArray())
                tween.CancelVars(names);
        }

        /// <summary>
        /// Refreshes IsTweening from the tweens still pending.
        /// </summary>
        public void UpdateIsTweening()
        {
            _tweens.RemoveAll(t => t.Removed);
            IsTweening = _tweens.Count > 0;
        }

        private void Add(Tween tween)
        {
            _tweens.Add(tween);
            _added.Add(tween);
            IsTweening = true;
        }

        internal void Remove(Tween tween)
        {
            _tweens.Remove(tween);
            _added.Remove(tween);
        }

        private static IEnumerable<MemberInfo> ReadableMembers(Type type)
        {
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.CanRead && property.GetIndexParameters().Length == 0)
                    yield return property;
            }

            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                yield return field;
        }

        /// <summary>
        /// Finds a writable field or property by name, public or not, in the type or its bases.
        /// </summary>
        private static MemberInfo FindMember(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo property = t.GetProperty(name, flags);
                if (property != null && property.CanRead && property.GetSetMethod(true) != null)
                    return property;

                FieldInfo field = t.GetField(name, flags);
                if (field != null && !field.IsInitOnly && !field.IsLiteral)
                    return field;
            }
            return null;
        }

        internal static object GetValue(MemberInfo member, object obj)
        {
            PropertyInfo property = member as PropertyInfo;
            return property != null ? property.GetValue(obj) : ((FieldInfo)member).GetValue(obj);
        }
    }

    /// <summary>
    /// Type kept for callers that alias it; it tweens like Tweener.
    /// </summary>
    public class Tweener<T> : Tweener
    {
    }

    /// <summary>
    /// One member of a target being moved by a tween.
    /// </summary>
    internal class TweenVar
    {
        public readonly object Target;
        public readonly MemberInfo Member;
        private readonly double _start;
        private readonly double _end;

        public TweenVar(object target, MemberInfo member, double start, double end)
        {
            Target = target;
            Member = member;
            _start = start;
            _end = end;
        }

        public void Apply(float t)
        {
            double value = _start + (_end - _start) * t;
            PropertyInfo property = Member as PropertyInfo;
            if (property != null)
                property.SetValue(Target, Convert.ChangeType(value, property.PropertyType));
            else
            {
                FieldInfo field = (FieldInfo)Member;
                field.SetValue(Target, Convert.ChangeType(value, field.FieldType));
            }
        }
    }
}
