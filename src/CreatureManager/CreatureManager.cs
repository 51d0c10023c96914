using HarmonyLib;
using UnityEngine;
using JetBrains.Annotations;
using System;

namespace CreatureManager
{
    /// <summary>
    /// Attribute that holds a single internal name string.
    /// </summary>
    public class InternalName : Attribute
    {
        public readonly string internalName;

        public InternalName(string internalName) => this.internalName = internalName;
    }


    [PublicAPI]
    public struct Range
    {
        public float min;

        public float max;

        /// <summary>
        /// Stores the bounds as given; min is never checked against max.
        /// </summary>
        public Range(float min, float max)
        {
            this.min = min;
            this.max = max;
        }
    }

}
