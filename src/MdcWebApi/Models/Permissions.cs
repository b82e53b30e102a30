/*
 * Builds the permission table once, when the type initializes, then shares it. The table maps each
 * Permission value to its enum name with OBJECT_CODE_ removed and keeps all values as an int
 * array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MdcWebApi.Models
{
    // a singleton
    public sealed class Permissions
    {
        readonly Dictionary<Permission, string> _permissionDict;
        readonly int[] _fullPermissions;

        Permissions()
        {
            _permissionDict = new Dictionary<Permission, string>();
            foreach (Permission perm in Enum.GetValues(typeof(Permission)) )
            {
                _permissionDict.Add(perm, Enum.GetName(typeof(Permission), perm).Replace("OBJECT_CODE_", ""));
            }
            _fullPermissions = Enum.GetValues(typeof(Permission)).Cast<int>().ToArray();
        }

        private static readonly Permissions _instance = new Permissions();
        /// <summary>
        /// GetName throws KeyNotFoundException for an int that is not defined in the enum.
        /// GetFullPermissions returns the same array on every call, so changes made to it are seen
        /// by later callers.
        /// </summary>
        public static string GetName(int permission) { return _instance._permissionDict[(Permission)permission]; }
        public static int[] GetFullPermissions() { return _instance._fullPermissions; }
    }
}
