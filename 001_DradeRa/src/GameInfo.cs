using UnityEngine;

// Manages the in-scene pet counter HUD and win message.
public class GameInfo : MonoBehaviour
{
    public int NumberOfPets;       // Total number of pets in the scene
    public int FoundPetCount;      // How many pets are currently found
    private GUIStyle scoreStyle;
    private GUIStyle winnerStyle;

    /// <summary>
    /// The banner needs NumberOfPets above zero, so a scene with no tagged pets never shows a win.
    /// </summary>
    void OnGUI()
    {
        if (DradeRa.UI.DradeRaplayHud.IsActive)
            return;

        // GUI.skin is only usable inside OnGUI, so the styles are built on first draw, not in
        // Start.
        EnsureStyles();

        // Display found/total pet count in the top-left corner
        GUI.Label(new Rect(20f, 20f, 420f, 32f), "Found " + FoundPetCount + " of " + NumberOfPets, scoreStyle);

        // Show congratulation banner when all pets are found
        if (NumberOfPets > 0 && FoundPetCount == NumberOfPets)
            GUI.Label(new Rect(0f, Screen.height * 0.5f - 24f, Screen.width, 48f), "CONGRATULATIONS YOU FOUND THEM ALL!!!", winnerStyle);
    }

    // Called when the script is being started
    void Start()
    {
        // Get and store all the GameObjects in the array named pets.
        GameObject[] pets = GameObject.FindGameObjectsWithTag("Pet");

        // The Length of the pets array tells us how many pets there are in the scene.
        NumberOfPets = pets.Length;
    }

    void Update()
    {
        // Tally how many pets are currently found
        int found = 0;
        // Recounted every frame from the tag search, while NumberOfPets is fixed once in Start.
        foreach (GameObject pet in GameObject.FindGameObjectsWithTag("Pet"))
        {
            DradeRa.Creatures.Dragonettes.DragonetteRecoveryController state =
                pet.GetComponent<DradeRa.Creatures.Dragonettes.DragonetteRecoveryController>();
            if (state != null)
            {
                if (state.State != DradeRa.Creatures.Dragonettes.DragonetteRecoveryState.Wild)
                    found++;
                // A recovery controller decides alone: any state except Wild counts, and skipping
                // the follower check keeps a pet from counting twice.
                continue;
            }

            FollowMyLeader follower = pet.GetComponent<FollowMyLeader>();
            if (follower != null && follower.attached)
                found++;
        }

        FoundPetCount = found;
    }

    private void EnsureStyles()
    {
        // One null check covers both styles, since they are created together.
        if (scoreStyle != null)
            return;

        scoreStyle = new GUIStyle(GUI.skin.label);
        scoreStyle.fontStyle = FontStyle.Bold;
        scoreStyle.fontSize = 16;
        scoreStyle.normal.textColor = Color.cyan;

        winnerStyle = new GUIStyle(GUI.skin.label);
        winnerStyle.alignment = TextAnchor.MiddleCenter;
        winnerStyle.fontStyle = FontStyle.Bold;
        winnerStyle.fontSize = 24;
        winnerStyle.normal.textColor = Color.red;
    }
}
