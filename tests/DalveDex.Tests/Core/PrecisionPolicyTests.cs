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

    [Fact]
    public void Decimal_places_outside_zero_to_fifteen_are_refused()
    {
        var ok = new PrecisionRule(3, 2, 2, 0);
        Assert.Throws<ArgumentOutOfRangeException>(() => new PrecisionPolicy(ok, ok, new PrecisionRule(3, 16, 2, 0), ok));
        Assert.Throws<ArgumentOutOfRangeException>(() => new PrecisionPolicy(ok, ok, ok, new PrecisionRule(3, 2, 2, -1)));
    }
}
