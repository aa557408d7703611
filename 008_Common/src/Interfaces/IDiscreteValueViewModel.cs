/*
 * Change-notifying holder of a current value of type T with a float timestamp.
 */
using System.ComponentModel;
namespace Common.Interfaces {
    public interface IDiscreteValueViewModel<T> : INotifyPropertyChanged{
        T CurrentValue {  get; set; }
        float CurrentTimestamp { get; set; }                
    }
}
