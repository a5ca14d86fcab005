/*
 * Pools registerable objects of one type so callers share instances. Request returns a supplied,
 * matching or newly created registerable, tracks it and subscribes to its BeforDispose event. When
 * the last registrant of a pooled object is released, the handler removes it from the pool and
 * unsubscribes, so a later request that would have matched it creates a new one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Registerable
{
    public abstract class RegisterableManager<TRegistrable> where TRegistrable : Registerable
    {
        private readonly List<TRegistrable> _registerables = new List<TRegistrable>();
        public ReadOnlyCollection<TRegistrable> Registrables
        {
            get
            {
                return _registerables.AsReadOnly();
            }
        }

        /// <summary>
        /// Request calls this only when no tracked registerable matches, and it then subscribes to
        /// the returned object's event, so the result must not be null.
        /// </summary>
        protected abstract TRegistrable CreateNewRegisterable(object[] constructorParameters);

        /// <summary>
        /// A supplied registerable is tracked and subscribed the first time and returned. Otherwise
        /// the first tracked one matching predicate is reused, or a new one is created, tracked and
        /// subscribed. Either way it is registered for registered; a null registered skips
        /// registration.
        /// </summary>
        protected TRegistrable Request(TRegistrable registerable, object registered, Func<TRegistrable, bool> predicate, params object[] constructorParameters)
        {
            if (registerable != null)
            {
                if (!_registerables.Contains(registerable))
                {
                    _registerables.Add(registerable);
                    registerable.BeforDispose += Registerable_BeforDispose;
                }
                if (registered != null)
                    registerable.Register(registered);

                return registerable;
            }
            else
            {
                // The predicate is tested against tracked objects in the order they were added,
                // and the first match is reused.
                var result = _registerables.FirstOrDefault(predicate);

                if (result == null)
                {
                    result = CreateNewRegisterable(constructorParameters);
                    _registerables.Add(result);
                    result.BeforDispose += Registerable_BeforDispose;
                }

                if (registered != null)
                    result.Register(registered);

                return result;
            }
        }

        /// <summary>
        /// The as cast yields null when the sender is not a TRegistrable; Contains then finds
        /// nothing and the null check skips the unsubscribe.
        /// </summary>
        private void Registerable_BeforDispose(object sender, EventArgs e)
        {
            TRegistrable registerable = sender as TRegistrable;
            if (_registerables.Contains(registerable))
                _registerables.Remove(registerable);

            if (registerable != null)
                registerable.BeforDispose -= Registerable_BeforDispose;
        }
    }
}
