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

    /// <summary>
    /// Change codes the server sends with an employee update: 1 is an insert or change, 2 a delete.
    /// </summary>
    internal static class CredentialHolderChangeType {
        public const int Updated = 1;
        public const int Removed = 2;
    }
}
