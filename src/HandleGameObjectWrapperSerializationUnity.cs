/*
 * Serialization hooks that leave data unchanged. The before and after hooks return their input as
 * given, and the per-item iteration hooks do nothing, so wrapper serialization follows the
 * library's own behavior.
 */
using System.Collections.Generic;
using com.elbedex.Eds3.unity;
using com.elbedex.Eds3;

public class HandleGameObjectWrapperSerializationUnity : HandleGameObjectWrapperSerialization {

    private MainCntrl mainCntrl;

    public MainCntrl GetMainCntrl() {
        return mainCntrl;
    }

    public void SetMainCntrl(MainCntrl mc) {
        mainCntrl = mc;
    }

    public GameObjectWrapper AfterDeserializeGow(GameObjectWrapper gow) {
        return gow;
    }

    public byte[] AfterSerializeGow(byte[] b, GameObjectWrapper gow) {
        return b;
    }

    public byte[] BeforeDeserializeGow(byte[] b, GameObjectWrapper gow) {
        return b;
    }

    public GameObjectWrapper BeforeSerializeGow(GameObjectWrapper gow) {
        return gow;
    }

    /// <summary>
    /// Empty, so no extra per-item data is added to the list or dictionary.
    /// </summary>
    public void DeserializeIteration(GameObjectWrapper gow, byte[] b, List<GameObjectWrapper> ret, int pos) {
    }

    public void DeserializeIteration(GameObjectWrapper gow, byte[] b, Dictionary<int, GameObjectWrapper> ret, int pos) {
    }

    public void SerializeIteration(GameObjectWrapper gow, byte[] b, byte[] ret, int pos) {            
    }

    public void SerializeIteration(GameObjectWrapper gow, byte[] b, List<byte[]> pRet, int pos) {                
    }
}
