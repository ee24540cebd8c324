/*
 * Base class for bindable models: setters in derived types call SetProperty, which stores the
 * value and raises PropertyChanged under the caller's property name, but only when the value
 * actually changes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BelreTo.Robot.Models
{
    /// <summary>
    /// 可绑定对象基类：属性值变化时触发 PropertyChanged
    /// </summary>
    public abstract class BindableBase : INotifyPropertyChanged
    {
        /// <summary>属性值变化时触发</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 存入新值；值有变化时通知并返回 true
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            // Equal values, including null replaced by null, return false without raising the
            // event.
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            // The value is stored before the event, so handlers that read the property see the new
            // value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
