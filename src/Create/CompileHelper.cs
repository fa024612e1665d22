using System;
using System.Threading.Tasks;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.Create
{
    /// <summary>
    /// Converts every VHDP file of a project to VHDL (Generated/&lt;name&gt;.vhd) and reports the
    /// conversion errors in the error list.
    /// </summary>
    public static class CompileHelper
    {
        /// <summary>The converter of the last conversion; maps generated lines back to VHDP.</summary>
        public static ICreate? Creator { get; private set; }

        public static Task CompileVhdlAsync(ProjectRoot? project, bool createVhdpOnly = false) => throw new NotImplementedException("area C");
    }
}
