// Stand-in for the logic engine's SDK (see README.md): the value objects that hold a node's
// inputs, parameter and outputs, and the type service that creates them.
using System;
using System.Globalization;
using System.Linq;

namespace LogicModule.ObjectModel.TypeSystem
{
    public abstract class ValueObject
    {
        /// <summary>True once a value is set, or when a default was given at creation.</summary>
        public bool HasValue { get; protected set; }

        /// <summary>True when a value was set since the server last cleared it.</summary>
        public bool WasSet { get; set; }

        /// <summary>Sets the value from text; throws FormatException when it doesn't parse.</summary>
        public abstract void SetText(string text);

        /// <summary>The value as text, numbers in invariant culture.</summary>
        public abstract string GetText();
    }

    public abstract class ValueObject<T> : ValueObject
    {
        private T _value;

        protected ValueObject()
        {
        }

        protected ValueObject(T defaultValue)
        {
            _value = defaultValue;
            HasValue = true;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                _value = value;
                HasValue = true;
                WasSet = true;
            }
        }

        public override string GetText()
        {
            return Convert.ToString(_value, CultureInfo.InvariantCulture);
        }
    }

    public class DoubleValueObject : ValueObject<double>
    {
        public DoubleValueObject()
        {
        }

        public DoubleValueObject(double defaultValue) : base(defaultValue)
        {
        }

        public override void SetText(string text)
        {
            Value = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }

    public class BoolValueObject : ValueObject<bool>
    {
        public BoolValueObject(bool defaultValue) : base(defaultValue)
        {
        }

        public override void SetText(string text)
        {
            Value = bool.Parse(text);
        }
    }

    public class StringValueObject : ValueObject<string>
    {
        public StringValueObject(string defaultValue) : base(defaultValue)
        {
        }

        public override void SetText(string text)
        {
            Value = text;
        }
    }

    public class EnumValueObject : ValueObject<string>
    {
        private readonly string[] _allowedValues;

        public EnumValueObject(string[] allowedValues, string defaultValue) : base(defaultValue)
        {
            _allowedValues = allowedValues;
        }

        public override void SetText(string text)
        {
            if (!_allowedValues.Contains(text))
                throw new FormatException($"{text} is not one of {string.Join(", ", _allowedValues)}");
            Value = text;
        }
    }

    /// <summary>
    /// Creates the value objects; the type and display names are the server's and not kept here.
    /// </summary>
    public interface ITypeService
    {
        DoubleValueObject CreateDouble(string type, string name);
        DoubleValueObject CreateDouble(string type, string name, double defaultValue);
        BoolValueObject CreateBool(string type, string name, bool defaultValue);
        StringValueObject CreateString(string type, string name, string defaultValue);
        EnumValueObject CreateEnum(string type, string name, string[] allowedValues, string defaultValue);
    }

    public class TypeService : ITypeService
    {
        public DoubleValueObject CreateDouble(string type, string name)
        {
            return new DoubleValueObject();
        }

        public DoubleValueObject CreateDouble(string type, string name, double defaultValue)
        {
            return new DoubleValueObject(defaultValue);
        }

        public BoolValueObject CreateBool(string type, string name, bool defaultValue)
        {
            return new BoolValueObject(defaultValue);
        }

        public StringValueObject CreateString(string type, string name, string defaultValue)
        {
            return new StringValueObject(defaultValue);
        }

        public EnumValueObject CreateEnum(string type, string name, string[] allowedValues, string defaultValue)
        {
            return new EnumValueObject(allowedValues, defaultValue);
        }
    }
}
