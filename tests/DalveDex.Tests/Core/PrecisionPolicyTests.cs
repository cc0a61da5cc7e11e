/*
 * Checks that PrecisionPolicy.Default gives each scope its own PrecisionRule, that Report shares
 * Export's rule, and that an undefined scope value throws ArgumentOutOfRangeException.
 */
using DalveDex.Core.Precision;

namespace DalveDex.Tests.Core;

public class PrecisionPolicyTests
{
    [Fact]
    public void Each_scope_has_its_own_rule()
    {
        var policy = PrecisionPolicy.Default;

        Assert.Equal(new PrecisionRule(3, 2, 2, 0), policy.For(PrecisionScope.Display));
        Assert.Equal(new PrecisionRule(3, 3, 3, 1), policy.For(PrecisionScope.Export));
        Assert.Equal(policy.For(PrecisionScope.Export), policy.For(PrecisionScope.Report));
        Assert.Throws<ArgumentOutOfRangeException>(() => policy.For((PrecisionScope)99));
    }
}
