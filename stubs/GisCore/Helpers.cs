// Stand-in for the host application's core (GisCore): its helpers, which do their real work.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq.Expressions;
using System.Text;
using System.Windows.Input;

namespace GisCore
{
    public static class PropertyChangedExtensions
    {
        /// <summary>
        /// Raises PropertyChanged for the property named by the lambda, with the object that the
        /// property belongs to as the sender.
        /// </summary>
        public static void Raise<T>(this PropertyChangedEventHandler handler, Expression<Func<T>> property)
        {
            if (handler == null) return;
            var body = property.Body is UnaryExpression ? ((UnaryExpression)property.Body).Operand : property.Body;
            var member = (MemberExpression)body;
            object sender = null;
            if (member.Expression is ConstantExpression)
                sender = ((ConstantExpression)member.Expression).Value;
            else if (member.Expression != null)
                sender = Expression.Lambda(member.Expression).Compile().DynamicInvoke();
            handler(sender, new PropertyChangedEventArgs(member.Member.Name));
        }
    }

    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items) action(item);
        }
    }
}

namespace GisCore.Extensions.StringExtension
{
    public static class StringExtensions
    {
        /// <summary>Replaces each %NAME% with the value of that environment variable.</summary>
        public static string EvaluateEnvironmentVariables(this string text)
        {
            return Environment.ExpandEnvironmentVariables(text);
        }
    }
}

namespace GisCore.Extensions.StreamExtensions
{
    public static class StreamLineExtensions
    {
        /// <summary>
        /// Reads UTF-8 text up to the next line feed and returns it without the line end; null at
        /// the end of the stream.
        /// </summary>
        public static string ReadLine(this Stream stream)
        {
            var bytes = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n') bytes.WriteByte((byte)b);
            if (b < 0 && bytes.Length == 0) return null;
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }
    }
}

namespace GisCore.Utils
{
    public static class StreamWriteExtensions
    {
        /// <summary>Writes the text as UTF-8.</summary>
        public static void Write(this Stream stream, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}

namespace GisCore.WPF
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}

namespace GisCore.StateEvents
{
    public enum Quality
    {
        No,
        Bad,
        Received,
        Gps
    }
}

namespace GisCore.Extensions
{
    public static class Property
    {
        public static string GetPropertyName<T>(System.Linq.Expressions.Expression<Func<T>> expression)
        {
            return WELNEVEL.SystemEx.Property.GetPropertyName(expression);
        }
    }
}
