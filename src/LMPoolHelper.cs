/*
 * One stack of spare objects per type T. GetElement pops a spare, or makes a new one when the
 * stack is empty, and runs the handler on it before returning it. ReturnElement pushes a non-null
 * element and nulls the caller's variable.
 */
using System;
using System.Collections.Generic;

public static class LMPoolHelper<T> where T : class, new()
{
    static readonly Stack<T> s_pool = new Stack<T>();

    public static T GetElement(Action<T> handler)
    {
        var element = s_pool.Count > 0 ? s_pool.Pop() : new T();
        handler(element);
        return element;
    }

    public static void ReturnElement(ref T element)
    {
        if (element != null)
        {
            s_pool.Push(element);
            element = null;
        }
    }
}
