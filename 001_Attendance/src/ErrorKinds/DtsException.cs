/*
 * Two sealed PlateException subtypes that share one resource string as their error code.
 */
using System;
using App.Devices;

namespace ErrorKinds {
    /// <summary>
    /// Uses that same resource string as the user message too, and keeps the given string in
    /// Actual.
    /// </summary>
    public sealed class ActualValueException(string actual) : PlateException(Resources.Messages.aso(), Resources.Messages.aso()) {
        public string Actual {
            get;
        } = actual;
    }

    public sealed class UnspecifiedException(Exception? inner = null) : PlateException(Resources.Messages.aso(), Resources.Messages.asP(), inner) {
    }
}
