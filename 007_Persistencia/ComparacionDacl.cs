/*
 * Decides whether two file security objects grant the same access by comparing their raw binary
 * descriptors. It checks the control flags first, then compares the discretionary ACL byte for
 * byte, so the same entries in a different order count as different.
 */
using System.Linq;
using System.Security.AccessControl;

namespace Renvedor.Persistencia
{
    internal static class ComparacionDacl
    {
        internal static bool Equivalentes(FileSecurity izquierda, FileSecurity derecha)
        {
            var a = new RawSecurityDescriptor(izquierda.GetSecurityDescriptorBinaryForm(), 0);
            var b = new RawSecurityDescriptor(derecha.GetSecurityDescriptorBinaryForm(), 0);
            // Only the auto-inherited DACL flag is masked out of both flag sets before they are
            // compared.
            const ControlFlags ignorados = ControlFlags.DiscretionaryAclAutoInherited;
            if ((a.ControlFlags & ~ignorados) != (b.ControlFlags & ~ignorados) ||
                a.DiscretionaryAcl == null || b.DiscretionaryAcl == null || a.DiscretionaryAcl.BinaryLength != b.DiscretionaryAcl.BinaryLength)
                return false;
            var bytesA = new byte[a.DiscretionaryAcl.BinaryLength]; var bytesB = new byte[b.DiscretionaryAcl.BinaryLength];
            a.DiscretionaryAcl.GetBinaryForm(bytesA, 0); b.DiscretionaryAcl.GetBinaryForm(bytesB, 0);
            return bytesA.SequenceEqual(bytesB);
        }
    }
}
