using System.Collections.Generic;
using System.Collections.Specialized;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    /// <summary>
    /// A list that raises change notifications.
    /// </summary>
    public interface IObservableList<T> : IList<T>, INotifyCollectionChanged
    {
    }
}
