/*
 * Attribute for classes only, holding one name set when it is applied.
 */
using System;

namespace SolbeTec.AutoTests;


[AttributeUsage(AttributeTargets.Class)]
public class AutomatedTest : Attribute
{

    public string Name { get; private set; }
    public AutomatedTest(string _name)
    {
        Name = _name;
    }
}
