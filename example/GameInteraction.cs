// The Game scene's interaction area: the message manager, a sign near the player's start and two
// dream foods eaten through their GenericInteractable, over the trauma gauge.
using Interaction;
using UnityEngine;
using VallaRel.DreamFood;

static partial class Scenes
{
    static partial void JoinInteraction()
    {
        Add<InteractionUIManager>(Obj("InteractionUIManager"));

        var sign = Add<GenericInteractable>(Obj("Panneau", null, new Vector3(1.5f, 0f, 1.5f)),
            ("interactionMessage", "Les rêves nourrissent ceux qui n'ont plus peur."));

        // The first dream food eaten adds the gauge next to TraumaManager (the trauma area's, or a
        // plain one): DreamFoodConsumer does it, so the intro's trauma freeze holds until then.
        var trauma = Object.FindAnyObjectByType<TraumaManager>(FindObjectsInactive.Include);
        var traumaObject = trauma != null ? trauma.gameObject : Obj("TraumaManager");
        if (trauma == null) Add<TraumaManager>(traumaObject);

        DreamFoodAt(new Vector3(-4f, 0.5f, 6f), "Rêve apaisant", DreamFoodType.ReduceFear);
        DreamFoodAt(new Vector3(4f, 0.5f, 6f), "Rêve figé", DreamFoodType.FreezeGauge);
    }

    // A dream food eaten through its GenericInteractable's onInteract (DreamFood.EatVoid).
    static void DreamFoodAt(Vector3 position, string name, DreamFoodType type)
    {
        var definition = ScriptableObject.CreateInstance<DreamFoodDefinition>();
        definition.name = name;
        Host.Set(definition, "dreamName", name);
        Host.Set(definition, "dreamType", type);

        var go = Obj(name, null, position);
        Add<MeshRenderer>(go);
        var interactable = Add<GenericInteractable>(go);
        var food = Add<DreamFood>(go, ("definition", definition));
        interactable.onInteract.AddListener(food.EatVoid);
    }
}
