/*
 * In-game HUD exit handler: it plays the menu sound, pauses game actions, and 0.34 seconds later
 * returns to the main menu through MainCntrl.
 */
using UnityEngine;

public class MenuHUD : MonoBehaviour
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
    
    public void PerformExitUI()
    {
        if (audioMenu != null)
        {
            audioMenu.Play();
        }
        // This is set before the delay so PlayerController's Update stops moving the player during
        // those 0.34 seconds.
        mainCntrl.pauseGameAction = true;
        Invoke("PerformExit", 0.34f);
    }
    
    public void PerformExit()
    {
        mainCntrl.ChangeStateMainMenu();
    }
}
