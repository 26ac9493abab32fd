// Stand-in for the Glide tweening library: one tween of a Tweener (see Tweener.cs).
using System;
using System.Collections.Generic;

namespace Glide
{
    /// <summary>
    /// A running tween. It waits out its delay, runs OnBegin, moves its members with OnUpdate each
    /// frame, then runs OnComplete.
    /// </summary>
    public class Tween
    {
        private readonly Tweener _parent;
        private readonly List<TweenVar> _vars = new List<TweenVar>();
        private readonly float _duration;
        private readonly float _delay;
        private float _elapsed;
        private bool _begun;
        private Func<float, float> _ease;
        private Action _onBegin;
        private Action<float> _onUpdate;
        private Action _onComplete;

        /// <summary>
        /// A tween that belongs to no tweener: it never runs, but callers can still chain on it.
        /// </summary>
        public Tween()
        {
        }

        internal Tween(Tweener parent, float duration, float delay)
        {
            _parent = parent;
            _duration = duration;
            _delay = delay;
        }

        internal bool Removed { get; private set; }

        /// <summary>
        /// Seconds left, delay included; 0 once the tween has ended or been cancelled.
        /// </summary>
        public float TimeRemaining
        {
            get { return Removed || _parent == null ? 0f : Math.Max(0f, _delay + _duration - _elapsed); }
        }

        public Tween Ease(Func<float, float> ease)
        {
            _ease = ease;
            return this;
        }

        public Tween OnBegin(Action callback)
        {
            _onBegin += callback;
            return this;
        }

        /// <summary>
        /// The callback gets the tween's progress, 0 to 1, before easing.
        /// </summary>
        public Tween OnUpdate(Action<float> callback)
        {
            _onUpdate += callback;
            return this;
        }

        /// <summary>
        /// Every callback added runs when the tween ends, in the order added.
        /// </summary>
        public Tween OnComplete(Action callback)
        {
            _onComplete += callback;
            return this;
        }

        /// <summary>
        /// Stops the tween where it is. OnComplete does not run.
        /// </summary>
        public void Cancel()
        {
            if (Removed)
                return;

            Removed = true;
            if (_parent != null)
                _parent.Remove(this);
        }

        internal void CancelAndComplete()
        {
            if (Removed || _parent == null)
                return;

            Cancel();
            Apply(1f);
            if (_onComplete != null)
                _onComplete();
        }

        internal void CancelVars(List<string> names)
        {
            if (_vars.RemoveAll(v => names.Contains(v.Member.Name)) > 0 && _vars.Count == 0)
                Cancel();
        }

        internal void AddVar(TweenVar tweenVar)
        {
            _vars.Add(tweenVar);
        }

        internal void Update(float elapsedSeconds)
        {
            _elapsed += elapsedSeconds;
            if (_elapsed < _delay)
                return;

            if (!_begun)
            {
                _begun = true;
                if (_onBegin != null)
                    _onBegin();
                if (Removed)
                    return;
            }

            float progress = _duration > 0f ? Math.Min(1f, (_elapsed - _delay) / _duration) : 1f;
            Apply(progress);
            if (_onUpdate != null)
                _onUpdate(progress);

            if (progress >= 1f && !Removed)
            {
                Cancel();
                if (_onComplete != null)
                    _onComplete();
            }
        }

        private void Apply(float progress)
        {
            float t = _ease != null && progress < 1f ? _ease(progress) : progress;
            foreach (TweenVar tweenVar in _vars)
                tweenVar.Apply(t);
        }
    }
}
