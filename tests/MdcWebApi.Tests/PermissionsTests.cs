/*
 * Checks Permissions. A code's name must be its Permission enum name without the OBJECT_CODE_
 * prefix, and the full set must hold every enum value, in any order.
 */
using System;
using System.Linq;
using MdcWebApi.Models;
using Xunit;

namespace MdcWebApi.Tests
{
    public class PermissionsTests
    {
        [Fact]
        public void NamesDropTheObjectCodePrefix()
        {
            Assert.Equal("MDC_VIEW_MACHINE", Permissions.GetName((int)Permission.OBJECT_CODE_MDC_VIEW_MACHINE));
        }

        [Fact]
        public void FullPermissionsListEveryCode()
        {
            int[] all = Enum.GetValues(typeof(Permission)).Cast<int>().ToArray();
            Assert.Equal(all.OrderBy(x => x), Permissions.GetFullPermissions().OrderBy(x => x));
        }
    }
}
