/*
 * Says what kind of path a recent-list entry points to.
 */
using System.Runtime.CompilerServices;

namespace StartScreen.Models
{
    public enum MruItemType
    {
        Solution,
        Project,
        Folder
    }
}
