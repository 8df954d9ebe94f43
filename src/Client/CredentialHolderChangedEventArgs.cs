using System;
using Norrinix.Managers.Personal;

namespace Norrinix.Client {
    /// <summary>
    /// Type is an integer change code passed through unchanged.
    /// </summary>
    internal class CredentialHolderChangedEventArgs: EventArgs {
        public Emp Emp { get; private set; }
        public int Type { get; private set; }

        public CredentialHolderChangedEventArgs(Emp emp, int type) {
            Emp = emp;
            Type = type;
        }
    }
}
