using UnityEngine;
using Xunit;

public class MenuTests : World
{
    [Fact]
    public void ArchetSway_swings_along_local_x()
    {
        var go = Obj("Archet", null, new Vector3(1f, 2f, 3f));
        Host.Build(() => Add<ArchetSway>(go, ("amplitude", 0.5f), ("frequency", 1f)));
        Run(0.25f); // a quarter cycle: the full amplitude to one side
        Assert.Equal(1.5f, go.transform.localPosition.x, 2);
        Assert.Equal(2f, go.transform.localPosition.y, 3);
        Run(0.5f);
        Assert.Equal(0.5f, go.transform.localPosition.x, 2);
    }
}
