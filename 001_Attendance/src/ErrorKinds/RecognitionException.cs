/*
 * Sealed PlateException subtype passing its code, message and inner exception straight through.
 */
using System;
using App.Devices;

namespace ErrorKinds;

public sealed class RecognitionException(string errorCode, string userMessage, Exception? inner = null) : PlateException(errorCode, userMessage, inner) { }
