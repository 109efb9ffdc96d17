/*
 * Sealed PlateException subtype that forwards code, user message and optional cause unchanged.
 */
using System;
using App.Devices;

namespace ErrorKinds;

public sealed class DecodingException(string errorCode, string userMessage, Exception? inner = null) : PlateException(errorCode, userMessage, inner) { }
