/*
 * Game-over menu handler: it plays the menu sound, then 0.34 seconds later asks the MainCntrl
 * passed to SetMainCntrl to switch to the new-game menu state.
 */
using UnityEngine;

public class MenuGameOver : MonoBehaviour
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
        if (audioMenu != null)
        {
            audioMenu.Play();
        }
        // Invoke finds the method by its name string, so renaming PerformMainMenu silently breaks
        // this call.
        Invoke("PerformMainMenu", 0.34f);
    }
    
    public void PerformMainMenu()
    {
        mainCntrl.ChangeState(MainCntrl.GameState.STATE_MENU_NEW_GAME);
    }
}
