/*
 * Holds two small helpers: one capitalises the first character of a string, and an equality
 * comparer tells whether two access rules grant the same file system access.
 */
using System.Collections.Generic;
using System.Security.AccessControl;

namespace InstallerExtractor.Tools
{
    internal static class StringExtensions
    {
        /// <summary>
        /// Null and empty come back unchanged; "abc" becomes "Abc" with invariant casing.
        /// </summary>
        public static string FirstCharToUpper(this string value) =>
            string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value.Substring(1);
    }

    internal static class EqualityExtensions
    {
        /// <summary>
        /// Two file system rules are equal when they give the same rights in the same way to the same identity.
        /// </summary>
        public static IEqualityComparer<AuthorizationRule> FileSystemAccessRuleComparer { get; } = new FileSystemAccessRuleEquality();

        private sealed class FileSystemAccessRuleEquality : IEqualityComparer<AuthorizationRule>
        {
            /// <summary>
            /// If either side is not a FileSystemAccessRule, the result is false, even for the same
            /// object.
            /// </summary>
            public bool Equals(AuthorizationRule x, AuthorizationRule y) =>
                x is FileSystemAccessRule a && y is FileSystemAccessRule b &&
                a.IdentityReference == b.IdentityReference && a.FileSystemRights == b.FileSystemRights &&
                a.InheritanceFlags == b.InheritanceFlags && a.PropagationFlags == b.PropagationFlags &&
                a.AccessControlType == b.AccessControlType;

            /// <summary>
            /// Hashing only the identity stays consistent with Equals, since equal rules share
            /// their identity.
            /// </summary>
            public int GetHashCode(AuthorizationRule rule) => rule.IdentityReference.GetHashCode();
        }
    }
}
