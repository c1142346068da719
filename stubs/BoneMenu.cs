// Stand-in for BoneLib's BoneMenu, the game's in-world mod menu: a tree of pages and functions.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public class Element
    {
        public string Name { get; }
        public Color Color { get; }

        public Element(string name, Color color)
        {
            Name = name;
            Color = color;
        }
    }

    public class FunctionElement : Element
    {
        public Action Callback { get; }

        public FunctionElement(string name, Color color, Action callback) : base(name, color)
        {
            Callback = callback;
        }
    }

    /// <summary>
    /// Pages in this stub only collect their elements in a list and draw nothing, unlike BoneLib,
    /// whose pages appear in the game's menu.
    /// </summary>
    public class Page : Element
    {
        public static Page Root { get; } = new Page("Root", Color.white);

        public List<Element> Elements { get; } = new List<Element>();

        public Page(string name, Color color) : base(name, color) { }

        public Page CreatePage(string name, Color color)
        {
            var page = new Page(name, color);
            Elements.Add(page);
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback)
        {
            var function = new FunctionElement(name, color, callback);
            Elements.Add(function);
            return function;
        }

        public void RemoveAll()
        {
            Elements.Clear();
        }
    }
}
