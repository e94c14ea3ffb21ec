/*
 * New-game menu handler: it logs the click, plays the menu sound, and 0.34 seconds later moves
 * MainCntrl to STATE_DUN_GEN_SEED.
 */
using UnityEngine;

public class MenuNewGame : MonoBehaviour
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
    
    public void PerformNewGameUI()
    {
        Utils.wr("PerformNewGameUI");
        if (audioMenu != null)
        {
            audioMenu.Play();
        }
        // The delayed call is looked up by name, so this string must match PerformNewGame exactly.
        Invoke("PerformNewGame", 0.34f);
    }
    
    public void PerformNewGame()
    {
        Utils.wr("PerformNewGame");
    	mainCntrl.ChangeState(MainCntrl.GameState.STATE_DUN_GEN_SEED);
    }
}
