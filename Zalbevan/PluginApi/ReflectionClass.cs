namespace Zalbevan
{
    using System;

    /// <summary>
    /// Sets properties and calls methods of an object by name, public or not.
    /// </summary>
    public class ReflectionClass<T> where T : class
    {
        private readonly T _instance;

        public ReflectionClass(T instance)
        {
            this._instance = instance ?? throw new ArgumentNullException(nameof(instance));
        }

        public Boolean SetProperty(String propertyName, Object value) => this._instance.SetPropertyValue(propertyName, value);

        public Object CallMethod(String methodName, Object[] arguments) => this._instance.InvokeMethod(methodName, arguments);
    }
}
