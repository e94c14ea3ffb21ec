using UnityEngine;

/// <summary>
/// Holds only a MainCntrl reference, which stays null until SetMainCntrl is called.
/// </summary>
public class MenuConnecting : MonoBehaviour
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
}
