/*
 * Observable collection that relays named property changes of its items through one
 * PropertyItemChanged event, with the item as sender. Add subscribes to an item's PropertyChanged,
 * Remove and Clear unsubscribe, and OnPropertyChanged forwards only names given at construction,
 * compared without regard to case. These members hide the base ones rather than override them, so
 * they run only when called through an EventCollection reference; items added by index or through
 * a base or interface reference are not hooked.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Generic;

namespace garmeVex.View.Jam
{
    /// <summary>
    /// Collección de objetos que propaga los eventos de los subobjetos PropertyChanged e ItemPropertyChanged, como si fueran suyos.
    /// T debe heredar de INotifyPropertyChanged.
    /// </summary>
    /// <typeparam name="T">Tipo de items que almacena.</typeparam>
    public sealed class EventCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Identifica los eventos de notificación propagados por esta collección.
        /// </summary>
        private readonly Dictionary<string, string> _events = new Dictionary<string, string>();

        /// <summary>
        /// Constructor por defecto.
        /// </summary>
        public EventCollection() { }

        /// <summary>
        /// Constructor EventCollection que recibe una lista de eventos de notificación que identifican que eventos serán propagados.
        /// </summary>
        /// <param name="eventsName">lista de eventos de notificación que identifican que eventos serán propagados.</param>
        public EventCollection(IEnumerable<string> eventsName)
        {
            // The Where filter runs lazily, after each earlier Add, so a repeated name is seen and
            // skipped instead of throwing. With the parameterless constructor the set stays empty
            // and nothing is ever forwarded.
            foreach (var eve in eventsName.Where(eve => !_events.ContainsKey(eve)))
            {
                this._events.Add(eve, eve);
            }
        }

        /// <summary>
        /// Inserta un nuevo item al final de la collección.
        /// </summary>
        /// <param name="item">Item a insertar.</param>
        public new void Add(T item)
        {
            // Stored first and hooked afterwards. Items that don't implement
            // INotifyPropertyChanged are kept but never relayed.
            base.Add(item);

            var noti = item as INotifyPropertyChanged;
            if (noti == null)
            {
                return;
            }
            noti.PropertyChanged += OnPropertyChanged;
        }

        /// <summary>
        /// Elimina el item de la collección.
        /// </summary>
        /// <param name="item">Item que será buscado y eliminado.</param>
        public new void Remove(T item)
        {
            var noti = item as INotifyPropertyChanged;
            if (noti != null)
            {
                // Unhooked even when the item isn't in the collection, because removing a handler
                // that was never added does nothing.
                noti.PropertyChanged -= OnPropertyChanged;
            }

            base.Remove(item);
        }

        /// <summary>
        /// Elimina todos los elementos de la collección.
        /// </summary>
        public new void Clear()
        {
            // Every notifying item is unhooked before the base empties the list, so cleared items
            // stop raising through this collection.
            foreach (var item in this.Items.OfType<INotifyPropertyChanged>())
            {
                item.PropertyChanged -= OnPropertyChanged;
            }

            base.Clear();
        }

        /// <summary>
        /// Envía el evento ItemPropertyChanged.
        /// </summary>
        /// <param name="sender">Sender del provocador.</param>
        /// <param name="e">Propiedad que cambio.</param>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A linear scan over the keys with case ignored, so "name" matches a registered
            // "Name". A null PropertyName, which stands for all properties, matches nothing and is
            // dropped.
            if (!_events.Any(eve => eve.Key.Equals(e.PropertyName, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            var item = sender as INotifyPropertyChanged;
            if (sender == null)
            {
                return;
            }

            this.RaiseItemPropertyChanged(e.PropertyName, item);
        }

        /// <summary>
        /// Notificador interno.
        /// </summary>
        /// <param name="property">Nombre de propiedad.</param>
        /// <param name="item">item.</param>
        internal void RaiseItemPropertyChanged(string property, INotifyPropertyChanged item)
        {
            if (this.PropertyItemChanged != null)
            {
                // The item, not this collection, is passed as sender, so handlers can tell which
                // element changed.
                this.PropertyItemChanged(item, new PropertyChangedEventArgs(property));
            }
        }

        /// <summary>
        /// Notificación de cambio de la propiedad de cualquier item.
        /// </summary>
        public event PropertyChangedEventHandler PropertyItemChanged;
    }
}
