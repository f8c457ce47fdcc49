/*
 * Declares classes that hold only public fields and are marked serializable, so a serializer can
 * turn each one into text and back by those fields; none of them has methods. ServerMessage is the
 * envelope: a type name plus an untyped payload, and most other classes here are such payloads or
 * replies. StackState is shared: the join and build undo messages nest it, and ResumeGameMessage
 * lists one per centre pile. FriendsListMessage takes its entries from SerializableList.
 */
using System.Collections.Generic;

// Plain message and data classes: what the game server, the backend web API and the env file send
// and receive, with the fields the scripts read and write.

[System.Serializable]
public class ServerMessage
{
    public string messageType;
    /// <summary>
    /// Typed as object, so a reader has to turn it into the class that messageType names before it
    /// can use that class's fields.
    /// </summary>
    public object data;
}

[System.Serializable]
public class ConnectedMessage
{
    public bool isStudent;
    public bool lockMultiplayer;
    public bool hasValidVersion;
}

[System.Serializable]
public class MatchData
{
    public string sessionID;
    public string opponentName;
}

[System.Serializable]
public class InitialState
{
    public bool isMyTurn;
    public string checksum;
    /// <summary>
    /// PlayerManager.DealInitialState instantiates the prefab matching each id here into the
    /// player's hand, in array order.
    /// </summary>
    public int[] playerCards;
    /// <summary>
    /// Only a count, not ids: DealInitialState deals this many blank cards to the opponent's hand.
    /// </summary>
    public int opponentCards;
}

[System.Serializable]
public class DiscardMessage
{
    public int cardID;
    public int cardPositionInHand;
    /// <summary>
    /// These three floats carry the x, y and z of one position, the kind of Vector3 that
    /// DragDropManager passes to DiscardCard.
    /// </summary>
    public float targetPosX;
    public float targetPosY;
    public float targetPosZ;
}

[System.Serializable]
public class BuildMessage
{
    public int cardID;
    public int cardPositionInHand;
    public int stackIndexInCentre;
}

[System.Serializable]
public class JoinMessage
{
    public int selectedStackIndexInCentre;
    public int otherStackIndexInCentre;
}

[System.Serializable]
public class AddCardToTakeAreaMessage
{
    public int cardID;
    public int cardPositionInHand;
}

[System.Serializable]
public class AddStackToTakeAreaMessage
{
    public int stackIndexInCentre;
}

[System.Serializable]
public class EndTurnMessage
{
    /// <summary>
    /// An array of card ids, the form that PlayerManager.DrawCards takes.
    /// StartTurnMessage.drawnCards is a plain count instead, the form that DealCardsToOpponent
    /// takes.
    /// </summary>
    public int[] drawnCards;
    public bool isMyTurn;
    public int score;
    public bool isDeckEmpty;
}

[System.Serializable]
public class StartTurnMessage
{
    public bool opponentHasTaken;
    public string checksum;
    public int drawnCards;
    public bool isMyTurn;
    public int score;
    public bool isDeckEmpty;
    public bool isLastTurn;
}

[System.Serializable]
public class UndoDiscardMessage
{
    public string checksum;
    public int cardID;
    public int previousIndex;
    public int currentIndex;
}

[System.Serializable]
public class UndoAddToTakeAreaMessage
{
    public string checksum;
    public string previousParent;
    public int previousIndex;
    public int currentIndex;
}

[System.Serializable]
public class UndoJoinMessage
{
    public string checksum;
    public int previousIndex;
    public int previousIndexOther;
    public int currentIndex;
    public StackState selectedStack;
    public StackState otherStack;
}

[System.Serializable]
public class UndoBuildMessage
{
    public string checksum;
    public int cardID;
    public int previousIndex;
    public int currentIndex;
    public StackState otherStack;
}

[System.Serializable]
public class StackState
{
    /// <summary>
    /// Holds a stack's current value and operation next to its starting ones, and its previous card
    /// ids next to its current ones.
    /// </summary>
    public float value;
    public string operation;
    public float startingValue;
    public string startingOperation;
    public bool hasChangedThisTurn;
    public bool hasNewCards;
    public int[] prevID;
    public int[] currentID;
}

[System.Serializable]
public class EndGameMessage
{
    public string victoryConditions;
    public int winnerCards;
    public int loserCards;
    public int winnerScore;
    public int loserScore;
    public int penaltyScore;
    public string penaltyName;
    public int lastTakeScore;
    public string lastTakeName;
    public string bonusName;
    public bool matchSurrendered;
}

[System.Serializable]
public class TieMessage
{
    public int score;
}

[System.Serializable]
public class ExistingGameMessage
{
    public string sessionID;
}

[System.Serializable]
public class ResumeGameMessage
{
    public string sessionID;
    public string checksum;
    public string victoryConditions;
    public string opponentName;
    public bool isMyTurn;
    /// <summary>
    /// DragDropManager allows only one number card per turn, and this flag lets a resumed game keep
    /// that limit.
    /// </summary>
    public bool hasPlayedNumberCard;
    public int[] playerCards;
    public int opponentCards;
    public int playerScore;
    public int opponentScore;
    public List<StackState> centrePiles;
}

[System.Serializable]
public class PausedGameData
{
    public string sessionID;
}

[System.Serializable]
public class FriendInfo
{
    public string uid;
    public string name;
}

[System.Serializable]
public class FriendsListMessage : SerializableList<FriendInfo>
{
}

[System.Serializable]
public class InvitationReceivedMessage
{
    public string opponentUID;
    public string opponentName;
    /// <summary>
    /// The flag names correspond to the saved wild-card categories that DeckManager.GetCategory
    /// returns: subtraction, multiplicationAndDivision, simpleFraction, complexFraction and
    /// indices.
    /// </summary>
    public bool subtraction;
    public bool multAndDiv;
    public bool simpleFraction;
    public bool complexFraction;
    public bool index;
    public string victoryConditions;
}

[System.Serializable]
public class InvitationSentMessage
{
    public string myName;
    public string myUID;
    public string opponentUID;
    public bool subtraction;
    public bool multAndDiv;
    public bool simpleFraction;
    public bool complexFraction;
    public bool index;
    public string victoryConditions;
}

[System.Serializable]
public class PlayBotMessage
{
    public string myUID;
    public bool subtraction;
    public bool multAndDiv;
    public bool simpleFraction;
    public bool complexFraction;
    public bool index;
    public string victoryConditions;
}

[System.Serializable]
public class LastSavedLevel
{
    public string victoryConditions;
    public bool subtraction;
    public bool multAndDiv;
    public bool simpleFraction;
    public bool complexFraction;
    public bool index;
}

[System.Serializable]
public class GameCode
{
    public uint code;
}

[System.Serializable]
public class GenericErrorMessage
{
    public string message;
}

[System.Serializable]
public class HistoryEntryMessage
{
    public string playerName;
    public List<string> actions;
    /// <summary>
    /// HistoryManager.AddNewEntry concatenates each inner list into one line and joins the lines
    /// with newlines. For example, [["3","+","4"],["7"]] shows as "3+4" and then "7".
    /// </summary>
    public List<List<string>> details;
}

[System.Serializable]
public class CancelSubscriptionRequestData
{
    public string player_id;
}

[System.Serializable]
public class PublicApiRequestResponse
{
    /// <summary>
    /// An array of messages, so a reply can report several errors at once.
    /// </summary>
    public string[] Error;
}

[System.Serializable]
public class SignInWithBackendResponse
{
    public string[] Error;
}

[System.Serializable]
public class SetGameVersionRequestData
{
    public string email;
}

[System.Serializable]
public class EnvFile
{
    public string hostUrl;
    public string baseApiUrl;
    public string stripeUrl;
}

[System.Serializable]
public class UserInfo
{
    public string display_name;
    public string email;
    public string password;
    public string type;
    public string package_name;
    public string subscription_id;
    public string purchase_token;
    public string version;
}

[System.Serializable]
public class FailureMessage
{
    public string[] Error;
}
