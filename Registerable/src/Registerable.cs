/*
 * Base for an object that stays alive while it has at least one registrant. Register adds each
 * distinct registrant once, and Release removes one. Releasing the last registrant raises
 * BeforDispose and then calls the derived Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Registerable
{
    public abstract class Registerable : IDisposable
    {
        private readonly List<object> _registereds = new List<object>();
        public ReadOnlyCollection<object> Registereds
        {
            get
            {
                return _registereds.AsReadOnly();
            }
        }

        public event EventHandler BeforDispose;

        public abstract void Dispose();

        public bool Register(object registered)
        {
            // A duplicate returns false and is not added again, so each registrant is counted
            // once.
            if (_registereds.Contains(registered)) return false;

            _registereds.Add(registered);

            return true;
        }

        public bool Release(object registered)
        {
            if (!_registereds.Contains(registered)) return false;

            _registereds.Remove(registered);

            // This is reached only after a successful removal, so an object that never had a
            // registrant is never disposed here.
            if (_registereds.Count == 0)
            {
                OnBeforDispose();
                Dispose();
            }

            return true;
        }

        private void OnBeforDispose()
        {
            if (BeforDispose != null) BeforDispose(this, EventArgs.Empty);
        }
    }
}
