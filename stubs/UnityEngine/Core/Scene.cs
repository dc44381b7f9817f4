// Stand-in of UnityEngine.SceneManagement.Scene: a handle to one loaded scene of the host's scene table.
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        readonly int handleValue;
        readonly string nameValue;
        readonly int buildIndexValue;

        internal Scene(int handle, string name, int buildIndex)
        {
            handleValue = handle;
            nameValue = name;
            buildIndexValue = buildIndex;
        }

        public int handle => handleValue;
        public string name => nameValue;
        public int buildIndex => handleValue == 0 ? -1 : buildIndexValue;
        /// <summary>
        /// Any nonzero handle is valid in this stub, even that of a scene a later load replaced;
        /// Unity reports an unloaded scene as invalid.
        /// </summary>
        public bool IsValid() => handleValue != 0;

        public bool Equals(Scene other) => handleValue == other.handleValue;
        public override bool Equals(object other) => other is Scene scene && Equals(scene);
        public override int GetHashCode() => handleValue;
        public static bool operator ==(Scene left, Scene right) => left.handleValue == right.handleValue;
        public static bool operator !=(Scene left, Scene right) => left.handleValue != right.handleValue;
    }
}
