/*
 * Holds a method name and an argument array; the constructors without mArgs leave args null.
 */
using UnityEngine;

public class MethodMessageWrapper
{
    public string name;
    public object[] args;
    
    public MethodMessageWrapper(string mName, object[] mArgs)
    {
        name = mName;
        args = mArgs;
    }
    
    public MethodMessageWrapper(string mName)
    {
        name = mName;
    }

    public MethodMessageWrapper()
    {
    }
}
