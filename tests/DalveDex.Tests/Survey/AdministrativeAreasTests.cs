/*
 * Checks that NigerianAdministrativeAreas resolves state and local government area names despite
 * stray spaces, letter case, suffixes such as "State", "L.G.A." or "local government", and the FCT
 * abbreviation. It also checks that an area is validated against its state and that a state's line
 * is formatted in capitals.
 */
using DalveDex.Survey;

namespace DalveDex.Tests.Survey;

public class AdministrativeAreasTests
{
    [Fact]
    public void States_and_local_government_areas_resolve_from_the_ways_they_are_written()
    {
        Assert.True(NigerianAdministrativeAreas.TryResolveState(" lagos State ", out var lagos));
        Assert.Equal("Lagos", lagos);
        Assert.True(NigerianAdministrativeAreas.TryResolveState("FCT", out var fct));
        Assert.Equal(NigerianAdministrativeAreas.FederalCapitalTerritory, fct);
        Assert.True(NigerianAdministrativeAreas.TryResolveLocalGovernmentArea("Lagos State", "Eti Osa L.G.A.", out var etiOsa));
        Assert.Equal("Eti-Osa", etiOsa);
        // Ikeja is accepted under Lagos but not under Ogun.
        Assert.True(NigerianAdministrativeAreas.IsValid("lagos", "IKEJA local government"));
        Assert.False(NigerianAdministrativeAreas.IsValid("Ogun", "Ikeja"));
        Assert.Equal("LAGOS STATE", NigerianAdministrativeAreas.StateLine("Lagos"));
        Assert.Equal("FEDERAL CAPITAL TERRITORY", NigerianAdministrativeAreas.StateLine(fct));
    }
}
