/*
 * Error callback type that receives a localised message and an Exception.
 */
using System;

namespace SolbeTec.Inspector
{
    public delegate void InspectorError(string _localisedError, Exception _exception);
}
