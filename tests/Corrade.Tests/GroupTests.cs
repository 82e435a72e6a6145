using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Corrade.Serialization;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// The group commands against the stand-in world's groups (stubs/grid.json): MyGroup, where the
/// agent owns every power, PlainGroup, where it has none, OpenGroup and ClosedGroup, which it is
/// not in, and LeavingGroup. Each test acts on its own members, roles or groups.
/// </summary>
[Collection("Running")]
public class GroupTests(RunningCorrade corrade)
{
    private const string MyGroup = "5d6e7f80-91a2-4b3c-8d4e-5f6a7b8c9d0e";
    private const string Ann = "1c2d3e4f-5a6b-4c7d-8e9f-a0b1c2d3e4f5";
    private const string Bob = "2b3c4d5e-6f70-4182-93a4-b5c6d7e8f901";
    private const string Owners = "6b000000-0000-4000-8000-000000000001";

    private static List<string> Data(Dictionary<string, string> reply)
    {
        Assert.True(reply["success"] == "True", reply.GetValueOrDefault("error"));
        return reply.TryGetValue("data", out var data) ? new CSV(data).ToList() : new List<string>();
    }

    /// <summary>
    /// The list that a command answers as one CSV value.
    /// </summary>
    private static List<string> Listed(Dictionary<string, string> reply) =>
        new CSV(Data(reply).SingleOrDefault() ?? string.Empty).ToList();

    private static void Fails(Dictionary<string, string> reply, Error error)
    {
        Assert.Equal("False", reply["success"]);
        Assert.Equal(((int)error).ToString(), reply["status"]);
    }

    private static string Member(string firstName) => "6a000000-0000-4000-8000-" +
        (new[] { "Gina", "Hal", "Ivy", "Jon", "Kim", "Lou", "Mia", "Ned" }.ToList().IndexOf(firstName) + 1)
        .ToString("D12");

    private async Task<List<string>> Members(string group = "MyGroup") =>
        Data(await corrade.Command("getmembers", ("target", group)));

    private async Task<List<string>> RoleMembers(string role) =>
        Data(await corrade.Command("getrolemembers", ("role", role)));

    private async Task<List<string>> CurrentGroups() => Data(await corrade.Command("getcurrentgroups"));

    [Fact]
    public async Task ActivateWearsAGroupOfTheAgentOnly()
    {
        Data(await corrade.Command("activate", ("target", "PlainGroup")));
        Fails(await corrade.Command("activate", ("target", "ClosedGroup")), Error.NotInGroup);
    }

    [Fact]
    public async Task DeactivateWearsNoGroup()
    {
        Data(await corrade.Command("deactivate"));
    }

    [Fact]
    public async Task AddToRolePutsAMemberInARole()
    {
        Data(await corrade.Command("addtorole", ("firstname", "Gina"), ("lastname", "Member"), ("role", "Officers")));
        Assert.Contains("Officers",
            Data(await corrade.Command("getmemberroles", ("firstname", "Gina"), ("lastname", "Member"))));
    }

    [Fact]
    public async Task BatchAddToRoleAnswersTheAvatarsPutInTheRoles()
    {
        Assert.Equal(["Mia Member"],
            Data(await corrade.Command("batchaddtorole", ("avatars", "Mia Member,Bob Stone"), ("roles", "Greeters"))));
        Assert.Contains("Mia Member", await RoleMembers("Greeters"));
    }

    [Fact]
    public async Task DeleteFromRoleTakesAMemberOutOfARole()
    {
        Data(await corrade.Command("deletefromrole", ("agent", Member("Lou")), ("role", "Officers")));
        Assert.DoesNotContain("Lou Member", await RoleMembers("Officers"));
    }

    [Fact]
    public async Task BatchDeleteFromRoleAnswersTheAvatarsTakenOut()
    {
        Assert.Equal(["Ned Member"],
            Data(await corrade.Command("batchdeletefromrole", ("avatars", "Ned Member"), ("roles", "Greeters"))));
        Assert.DoesNotContain("Ned Member", await RoleMembers("Greeters"));
    }

    [Fact]
    public async Task EjectRemovesAMember()
    {
        Data(await corrade.Command("eject", ("firstname", "Ivy"), ("lastname", "Member")));
        Assert.DoesNotContain("Ivy Member", await Members());
    }

    [Fact]
    public async Task BatchEjectAnswersTheEjectedAvatars()
    {
        Assert.Equal(["Jon Member"], Data(await corrade.Command("batcheject", ("avatars", "Jon Member,Kim Member"))));
        Assert.DoesNotContain("Jon Member", await Members());
    }

    [Fact]
    public async Task BanListsAndUnbansAgents()
    {
        Assert.Equal(["No Body"],
            Data(await corrade.Command("ban", ("action", "ban"), ("avatars", "Kim Member,No Body"))));
        Assert.Contains("Kim Member", Listed(await corrade.Command("ban", ("action", "list"))));
        Data(await corrade.Command("ban", ("action", "unban"), ("avatars", "Kim Member")));
        Assert.DoesNotContain("Kim Member", Listed(await corrade.Command("ban", ("action", "list"))));
    }

    [Fact]
    public async Task ASoftBanRefusesInvitesUntilASoftInviteClearsIt()
    {
        Data(await corrade.Command("ban", ("action", "ban"), ("avatars", "Oli Member"), ("soft", "True")));
        Fails(await corrade.Command("invite", ("firstname", "Oli"), ("lastname", "Member")), Error.AgentIsSoftBanned);
        Data(await corrade.Command("invite", ("firstname", "Oli"), ("lastname", "Member"), ("soft", "True")));
        Data(await corrade.Command("invite", ("firstname", "Oli"), ("lastname", "Member")));
    }

    [Fact]
    public async Task CreateGroupFoundsAGroupTheAgentIsIn()
    {
        var key = Data(await corrade.Command("creategroup", ("target", "Fresh Group"),
            ("data", "OpenEnrollment,True,Charter,New")));
        Assert.Contains(key.Single(), await CurrentGroups());
        Assert.Equal(["Charter", "New", "OpenEnrollment", "True"], Data(await corrade
            .Command("getgroupdata", ("target", "Fresh Group"), ("data", "Charter,OpenEnrollment"))));
        Fails(await corrade.Command("creategroup", ("target", "MyGroup")), Error.CouldNotCreateGroup);
    }

    [Fact]
    public async Task CreateRoleAddsARole()
    {
        Data(await corrade.Command("createrole", ("role", "Builders"), ("title", "Builder"), ("powers", "AllowRez")));
        Assert.Contains("Builders", Data(await corrade.Command("getroles")));
    }

    [Fact]
    public async Task DeleteRoleRemovesARoleWithItsMembers()
    {
        Data(await corrade.Command("deleterole", ("role", "Obsolete")));
        Assert.DoesNotContain("Obsolete", Data(await corrade.Command("getroles")));
    }

    [Fact]
    public async Task GetCurrentGroupsAnswersNamesAndKeys()
    {
        var groups = await CurrentGroups();
        Assert.Equal(MyGroup, groups[groups.IndexOf("MyGroup") + 1]);
        Assert.DoesNotContain("ClosedGroup", groups);
    }

    [Fact]
    public async Task GetCurrentGroupsDataAnswersEachGroupsData()
    {
        var data = Data(await corrade.Command("getcurrentgroupsdata", ("data", "Name")));
        Assert.Contains("MyGroup", data);
        Assert.Contains("PlainGroup", data);
    }

    [Fact]
    public async Task GetGroupAccountSummaryDataAnswersTheBalance()
    {
        Assert.Equal(["Balance", "1250", "IntervalDays", "7"], Data(await corrade.Command(
            "getgroupaccountsummarydata", ("days", "7"), ("interval", "0"), ("data", "Balance,IntervalDays"))));
    }

    [Fact]
    public async Task GetGroupDataAnswersTheGroupsFields()
    {
        Assert.Equal(["Charter", "A group that anyone may join.", "OpenEnrollment", "True"], Data(await corrade
            .Command("getgroupdata", ("target", "OpenGroup"), ("data", "Charter,OpenEnrollment"))));
    }

    [Fact]
    public async Task GetGroupInvitesListsNoGroupThatSentNone()
    {
        Assert.DoesNotContain("OpenGroup", Data(await corrade.Command("getgroupinvites")));
    }

    [Fact]
    public async Task GetGroupLandInfoDataAnswersTheGroupsLand()
    {
        Assert.Equal(["TotalArea", "1024", "Parcels", "index", "0", "Stand-in Region/Group Garden"],
            Data(await corrade.Command("getgrouplandinfodata", ("data", "TotalArea,Parcels"))));
    }

    [Fact]
    public async Task GetGroupMemberDataAnswersAMembersFields()
    {
        Assert.Equal(["OnlineStatus", "Online", "IsOwner", "False"], Data(await corrade.Command("getgroupmemberdata",
            ("firstname", "Ann"), ("lastname", "Lee"), ("data", "OnlineStatus,IsOwner"))));
        Fails(await corrade.Command("getgroupmemberdata", ("agent", Bob), ("target", "PlainGroup")),
            Error.AgentNotInGroup);
    }

    [Fact]
    public async Task GetGroupMembersDataAnswersEveryMember()
    {
        var data = Data(await corrade.Command("getgroupmembersdata", ("target", "PlainGroup"), ("data", "ID")));
        Assert.Equal(["ID", Ann, "ID", "7f6b0a2c-2b7e-4c55-9a1e-0c1d2e3f4a51"], data);
    }

    [Fact]
    public async Task GetGroupsDataAnswersGroupsByNameOrKey()
    {
        Assert.Equal(["Name", "OpenGroup", "Name", "MyGroup"], Data(await corrade.Command("getgroupsdata",
            ("target", $"OpenGroup,{MyGroup}"), ("data", "Name"))));
        Fails(await corrade.Command("getgroupsdata", ("target", "MyGroup,No Such Group")), Error.GroupNotFound);
    }

    [Fact]
    public async Task GetMemberRolesAnswersTheRolesOfAMember()
    {
        Assert.Equal(["Everyone", "Officers"],
            Data(await corrade.Command("getmemberroles", ("agent", Ann))).Order());
    }

    [Fact]
    public async Task GetMembersAnswersNamesAndKeys()
    {
        var members = await Members("PlainGroup");
        Assert.Equal(Ann, members[members.IndexOf("Ann Lee") + 1]);
        Assert.Contains("Corrade Resident", members);
    }

    [Fact]
    public async Task GetMembersOnlineAndOfflineSplitTheMembers()
    {
        var online = Data(await corrade.Command("getmembersonline"));
        var offline = Data(await corrade.Command("getmembersoffline"));
        Assert.Contains("Ann Lee", online);
        Assert.Contains("Corrade Resident", online);
        Assert.Contains("Hal Member", offline);
        Assert.DoesNotContain("Ann Lee", offline);
    }

    [Fact]
    public async Task GetRoleMembersAnswersTheMembersOfARole()
    {
        Assert.Equal(["Corrade Resident", "7f6b0a2c-2b7e-4c55-9a1e-0c1d2e3f4a51"], await RoleMembers(Owners));
    }

    [Fact]
    public async Task GetRolePowersAnswersThePowerNames()
    {
        Assert.Equal(["Invite"], Data(await corrade.Command("getrolepowers", ("role", "Greeters"))));
    }

    [Fact]
    public async Task SetRolePowersChangesARolesPowers()
    {
        Data(await corrade.Command("setrolepowers", ("role", "Officers"), ("powers", "Invite,SendNotices")));
        Assert.Equal(["Invite", "SendNotices"], Data(await corrade.Command("getrolepowers", ("role", "Officers"))));
    }

    [Fact]
    public async Task SetRolePowersWithoutPowersLeavesTheRolesPowers()
    {
        Data(await corrade.Command("setrolepowers", ("role", "Greeters")));
        Assert.Equal(["Invite"], Data(await corrade.Command("getrolepowers", ("role", "Greeters"))));
    }

    [Fact]
    public async Task GetRolesAnswersNameKeyTitleAndDescription()
    {
        var roles = Data(await corrade.Command("getroles", ("target", "PlainGroup")));
        Assert.Equal(["Everyone", "00000000-0000-0000-0000-000000000000", "Member", ""], roles);
    }

    [Fact]
    public async Task GetRolesMembersAnswersRoleNameAndKeyOfEachMember()
    {
        var rolesMembers = Data(await corrade.Command("getrolesmembers"));
        var owner = rolesMembers.IndexOf("Owners");
        Assert.Equal(["Owners", "Corrade Resident", "7f6b0a2c-2b7e-4c55-9a1e-0c1d2e3f4a51"],
            rolesMembers.Skip(owner).Take(3));
    }

    [Fact]
    public async Task GetTitlesAnswersTheTitlesOfTheAgentsRoles()
    {
        var titles = Data(await corrade.Command("gettitles"));
        Assert.Equal(["Owner", Owners, "Owners", Owners], titles.Skip(titles.IndexOf("Owner")).Take(4));
        Assert.Contains("Scribe", titles);
        Assert.DoesNotContain("Officer", titles);
    }

    [Fact]
    public async Task TagSetsTheTitleThatALaterGetAnswers()
    {
        Data(await corrade.Command("tag", ("action", "set"), ("title", "Scribe")));
        Assert.Equal(["Scribe"], Data(await corrade.Command("tag", ("action", "get"))));
        Fails(await corrade.Command("tag", ("action", "set"), ("title", "Ruler")), Error.CouldNotFindTitle);
    }

    [Fact]
    public async Task InviteLetsTheInviteeJoin()
    {
        Data(await corrade.Command("invite", ("agent", Bob), ("role", "Greeters")));
        Assert.Equal("joined", await corrade.Happen("groupinviteaccepted", ("agent", Bob), ("group", MyGroup)));
        Assert.Contains("Bob Stone", await RoleMembers("Greeters"));
        Fails(await corrade.Command("invite", ("agent", Ann), ("verify", "True")), Error.AlreadyInGroup);
    }

    [Fact]
    public async Task JoinEntersAnOpenGroupOnly()
    {
        Data(await corrade.Command("join", ("target", "OpenGroup")));
        Assert.Contains("OpenGroup", await CurrentGroups());
        Fails(await corrade.Command("join", ("target", "ClosedGroup")), Error.GroupNotOpen);
        Fails(await corrade.Command("join", ("target", "MyGroup")), Error.AlreadyInGroup);
    }

    [Fact]
    public async Task LeaveQuitsAGroup()
    {
        Data(await corrade.Command("leave", ("target", "LeavingGroup")));
        Assert.DoesNotContain("LeavingGroup", await CurrentGroups());
    }

    [Fact]
    public async Task ModerateSilencesAMemberInTextOrVoice()
    {
        Data(await corrade.Command("moderate", ("agent", Ann), ("type", "text"), ("silence", "True")));
        Fails(await corrade.Command("moderate", ("agent", Ann), ("type", "video")), Error.TypeCanBeVoiceOrText);
    }

    [Fact]
    public async Task NoticeSendsANoticeThatTheHistoryLists()
    {
        Data(await corrade.Command("notice", ("action", "send"), ("subject", "Bake sale"), ("message", "Sunday")));
        var history = Data(await corrade.Command("notice", ("action", "history")));
        Assert.Contains("Bake sale", history);
        Assert.Equal("Ann Lee", history[history.IndexOf("Welcome") - 6]);
    }

    [Fact]
    public async Task AcceptingANoticeNeedsANoticeWithAnAttachment()
    {
        Fails(await corrade.Command("notice", ("action", "accept"), ("entity", "notice")), Error.NoNoticeProvided);
        Fails(await corrade.Command("notice", ("action", "accept"), ("entity", "notice"),
            ("notice", "6c000000-0000-4000-8000-000000000001")), Error.NoticeDoesNotContainAttachment);
        Fails(await corrade.Command("notice", ("action", "decline"), ("entity", "session"),
            ("session", "6c000000-0000-4000-8000-000000000001")), Error.NoNoticeFound);
    }

    [Fact]
    public async Task ANoticesAttachmentIsListedAndAcceptedIntoItsFolder()
    {
        var notice = await corrade.Happen("im", ("from", "Ivy Member"), ("to", "Corrade Resident"),
            ("dialog", "GroupNotice"), ("group", "MyGroup"), ("message", "Gift|A card"), ("item", "Notice Card"),
            ("type", "Notecard"));
        Data(await corrade.Command("notice", ("action", "send"), ("subject", "Sent card"),
            ("item", "/My Inventory/Notecards/Welcome")));
        var history = Data(await corrade.Command("notice", ("action", "history")));
        Assert.Equal("Notecard", history[history.IndexOf(notice) - 6]);
        Assert.Equal("Notecard", history[history.IndexOf("Sent card") - 8]);
        Data(await corrade.Command("notice", ("action", "accept"), ("entity", "notice"), ("notice", notice)));
        Assert.Equal(["My Inventory/Notecards/Notice Card"], Data(await corrade.Command("getinventorypath",
            ("type", "pattern"), ("pattern", "^Notice Card$"))));
    }

    [Fact]
    public async Task BatchNoticeAnswersTheGroupsItCouldNotSendTo()
    {
        Assert.Equal(["ClosedGroup,PlainGroup"], Data(await corrade.Command("batchnotice",
            ("groups", "MyGroup,ClosedGroup,PlainGroup"), ("subject", "Picnic"))));
        Assert.Contains("Picnic", Data(await corrade.Command("notice", ("action", "history"))));
    }

    [Fact]
    public async Task StartProposalNeedsItsTerms()
    {
        Data(await corrade.Command("startproposal", ("duration", "7"), ("majority", "50"), ("quorum", "3"),
            ("text", "Meet weekly")));
        Fails(await corrade.Command("startproposal", ("duration", "7"), ("majority", "50"), ("quorum", "3")),
            Error.InvalidProposalText);
    }
}

/// <summary>
/// The rules that the group commands share: the target group, the agent's membership and powers,
/// the role arguments and the Everyone and owner roles.
/// </summary>
[Collection("Running")]
public class GroupRuleTests(RunningCorrade corrade)
{
    private static void Fails(Dictionary<string, string> reply, Error error)
    {
        Assert.Equal("False", reply["success"]);
        Assert.Equal(((int)error).ToString(), reply["status"]);
    }

    [Fact]
    public async Task TheTargetGroupMustBeKnownAndTheAgentsOwn()
    {
        Fails(await corrade.Command("getroles", ("target", "No Such Group")), Error.GroupNotFound);
        Fails(await corrade.Command("getroles", ("target", "ClosedGroup")), Error.NotInGroup);
    }

    [Fact]
    public async Task ActionsNeedTheAgentsGroupPowers()
    {
        Fails(await corrade.Command("createrole", ("target", "PlainGroup"), ("role", "Any")),
            Error.NoGroupPowerForCommand);
        Fails(await corrade.Command("invite", ("target", "PlainGroup"), ("agent", "2b3c4d5e-6f70-4182-93a4-b5c6d7e8f901")),
            Error.NoGroupPowerForCommand);
    }

    [Fact]
    public async Task RolesAreNamedOrKeyedAndMustExist()
    {
        Fails(await corrade.Command("getrolemembers"), Error.NoRoleNameSpecified);
        Fails(await corrade.Command("getrolemembers", ("role", "No Such Role")), Error.RoleNotFound);
        Fails(await corrade.Command("batchaddtorole", ("avatars", "Ann Lee"), ("roles", "No Such Role")),
            Error.NoRolesProvided);
    }

    [Fact]
    public async Task TheEveryoneAndOwnerRolesStay()
    {
        Fails(await corrade.Command("addtorole", ("agent", "1c2d3e4f-5a6b-4c7d-8e9f-a0b1c2d3e4f5"), ("role", "Everyone")),
            Error.GroupMembersAreByDefaultInTheEveryoneRole);
        Fails(await corrade.Command("deleterole", ("role", "Everyone")), Error.CannotDeleteTheEveryoneRole);
        Fails(await corrade.Command("deleterole", ("role", "Owners")), Error.CannotRemoveOwnerRole);
        Fails(await corrade.Command("deletefromrole", ("firstname", "Corrade"), ("lastname", "Resident"),
            ("role", "Owners")), Error.CannotRemoveUserFromOwnerRole);
    }

    [Fact]
    public async Task OnlyMembersOtherThanOwnersAreEjected()
    {
        Fails(await corrade.Command("eject", ("firstname", "Corrade"), ("lastname", "Resident")),
            Error.CannotEjectOwners);
        Fails(await corrade.Command("eject", ("firstname", "Kim"), ("lastname", "Member")), Error.AgentNotInGroup);
        Fails(await corrade.Command("eject", ("firstname", "No"), ("lastname", "Body")), Error.AgentNotFound);
        Fails(await corrade.Command("eject", ("firstname", "Ann"), ("lastname", "Lee"), ("demote", "False")),
            Error.EjectNeedsDemote);
    }
}
