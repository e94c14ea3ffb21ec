/*
 * Network-error menu handler: it logs the click, plays the menu sound, and 0.34 seconds later
 * switches MainCntrl to the new-game menu state.
 */
using UnityEngine;

public class MenuNetworkError : MonoBehaviour
{
    private MainCntrl mainCntrl = null;
    public AudioSource audioMenu = null;

    public MainCntrl GetMainCntrl()
    {
    	return mainCntrl;
    }
    
    public void SetMainCntrl(MainCntrl mc)
    {
    	mainCntrl = mc;
    }

    // Use this for initialization
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
    }
    
    public void PerformMainMenuUI()
    {
        Utils.wr("PerformMainMenuUI");
        if (audioMenu != null)
        {
            audioMenu.Play();
        }
        Invoke("PerformMainMenu", 0.34f);
    }
    
    public void PerformMainMenu()
    {
        // SetMainCntrl must have been called first, because a null mainCntrl throws here when the
        // Invoke fires.
        mainCntrl.ChangeState(MainCntrl.GameState.STATE_MENU_NEW_GAME);
    }
}
