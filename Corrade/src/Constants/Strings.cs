/*
 * Gathers the program's shared string values as const fields of one internal static class, so code
 * in the same assembly refers to each value by identifier instead of repeating the literal. Most
 * values come from nameof, which yields the identifier's own text at compile time, so renaming
 * such a field also changes its value. The rest are explicit literals, used where the wanted text
 * differs from the identifier, most often a camelCase identifier whose value is all lowercase. No
 * state is held, nothing needs initialising, and no call order applies; each use of a const is
 * replaced by its value when the using code is compiled.
 */
namespace Corrade.Constants;

/// <summary>
/// Being static the class has no instances, and being internal its constants are visible only
/// inside this assembly; two fields may hold the same text, as getblacklist and getBlackList do,
/// because the compiler requires unique identifiers, not unique values.
/// </summary>
internal static class Strings
{
    /// <summary>
    /// For example nameof(account) evaluates to "account"; if this field were renamed to
    /// accountName, its value would become "accountName" with no other edit, and any text compared
    /// against it would stop matching.
    /// </summary>
    internal const string account = nameof(account);
    /// <summary>
    /// A literal is needed because nameof(getAvatarsSeats) would keep the capitals; this value
    /// differs from the getAvatarSeat value two lines down only by the s after avatar, so
    /// comparisons must be exact to keep the two apart.
    /// </summary>
    internal const string getAvatarsSeats = "getavatarsseats";
    /// <summary>
    /// Here the batch value is exactly "batch" followed by the getAvatarSeat value: "batch" +
    /// "getavatarseat" gives "batchgetavatarseat"; this does not hold for every batch constant
    /// below, so none should be built by concatenation.
    /// </summary>
    internal const string batchGetAvatarSeat = "batchgetavatarseat";
    internal const string getAvatarSeat = "getavatarseat";
    internal const string compiled = nameof(compiled);
    /// <summary>
    /// Another batch value that equals "batch" plus an existing value, here tell; batchEject and
    /// batchNotice further down follow the same pattern.
    /// </summary>
    internal const string batchTell = "batchtell";
    /// <summary>
    /// nameof keeps the identifier's casing, so this value is the uppercase "HTML", not "html"; the
    /// same holds for URL, RLV, RAM, CPU, SQL, COF, AI, UUID, MQTT, CAPS, HTTP, XML, JSON, WAS, AO,
    /// MD5 and SHA1 further down.
    /// </summary>
    internal const string HTML = nameof(HTML);
    /// <summary>
    /// The value "JSONPath" keeps mixed case, unlike the lowercase literals around it, so a
    /// case-sensitive match against "jsonpath" would fail; nameof(jsonPath) could not produce it
    /// because the identifier starts lowercase.
    /// </summary>
    internal const string jsonPath = "JSONPath";
    /// <summary>
    /// nameof(exportOAR) would give "exportOAR"; the literal lowers the trailing capitals to
    /// "exportoar", and exportDAE on the next line does the same with "exportdae".
    /// </summary>
    internal const string exportOAR = "exportoar";
    internal const string exportDAE = "exportdae";
    /// <summary>
    /// Each constant from ls through cd takes its value from nameof, so each value is exactly its
    /// identifier, such as "mkdir" for mkdir; renaming any of them changes the text.
    /// </summary>
    internal const string ls = nameof(ls);
    internal const string cp = nameof(cp);
    internal const string mv = nameof(mv);
    internal const string ln = nameof(ln);
    internal const string mkdir = nameof(mkdir);
    internal const string chmod = nameof(chmod);
    internal const string cwd = nameof(cwd);
    internal const string rm = nameof(rm);
    internal const string cd = nameof(cd);
    /// <summary>
    /// Singular and plural forms appear as separate constants throughout, such as command and
    /// commands, permission and permissions, avatar and avatars, mute and mutes; their values
    /// differ only by a trailing s, so a prefix test on the singular would also accept the plural.
    /// </summary>
    internal const string commands = nameof(commands);
    internal const string behaviours = nameof(behaviours);
    internal const string rotation = nameof(rotation);
    internal const string victim = nameof(victim);
    internal const string magnitude = nameof(magnitude);
    internal const string aggressor = nameof(aggressor);
    internal const string collision = nameof(collision);
    internal const string animation = nameof(animation);
    internal const string alert = nameof(alert);
    internal const string fail = nameof(fail);
    internal const string logout = nameof(logout);
    internal const string login = nameof(login);
    /// <summary>
    /// "logindata" is a separate value from login on the line before, not a suffix added at run
    /// time; the literal is needed because nameof(loginData) would keep the capital D.
    /// </summary>
    internal const string loginData = "logindata";
    internal const string task = nameof(task);
    internal const string permissions = nameof(permissions);
    internal const string permission = nameof(permission);
    /// <summary>
    /// Because these identifiers are written all lowercase, nameof already yields all-lowercase
    /// values; renaming one to camelCase, as elsewhere in the class, would change its value unless
    /// a matching literal replaced the nameof at the same time.
    /// </summary>
    internal const string declinepermission = nameof(declinepermission);
    internal const string acceptpermission = nameof(acceptpermission);
    internal const string button = nameof(button);
    internal const string channel = nameof(channel);
    internal const string dialog = nameof(dialog);
    internal const string controls = nameof(controls);
    internal const string pass = nameof(pass);
    internal const string control = nameof(control);
    internal const string region = nameof(region);
    /// <summary>
    /// Same value as the getBlackList literal further down, "getblacklist"; both compile as fields,
    /// but using both as case labels in one switch statement is a compile error for a duplicate
    /// case, and editing one without the other would make them diverge.
    /// </summary>
    internal const string getblacklist = nameof(getblacklist);
    internal const string conference = nameof(conference);
    internal const string subject = nameof(subject);
    internal const string attachments = nameof(attachments);
    internal const string asset = nameof(asset);
    internal const string notice = nameof(notice);
    /// <summary>
    /// The identifier is uppercase but the literal is lowercase "id"; nameof(ID) would have given
    /// "ID", which an ordinal comparison treats as a different string.
    /// </summary>
    internal const string ID = "id";
    internal const string invite = nameof(invite);
    internal const string session = nameof(session);
    internal const string lure = nameof(lure);
    internal const string teleport = nameof(teleport);
    internal const string accepttp = nameof(accepttp);
    internal const string tplure = nameof(tplure);
    internal const string audible = nameof(audible);
    internal const string volume = nameof(volume);
    internal const string ownersay = nameof(ownersay);
    internal const string owner = nameof(owner);
    internal const string regionsayto = nameof(regionsayto);
    internal const string position = nameof(position);
    internal const string item = nameof(item);
    internal const string name = nameof(name);
    internal const string debug = nameof(debug);
    internal const string local = nameof(local);
    internal const string joined = nameof(joined);
    internal const string parted = nameof(parted);
    internal const string agent = nameof(agent);
    internal const string body = nameof(body);
    internal const string firstname = nameof(firstname);
    internal const string lastname = nameof(lastname);
    internal const string action = nameof(action);
    internal const string entity = nameof(entity);
    internal const string version = nameof(version);
    internal const string data = nameof(data);
    internal const string typing = nameof(typing);
    internal const string start = nameof(start);
    internal const string stop = nameof(stop);
    internal const string callback = nameof(callback);
    internal const string message = nameof(message);
    internal const string none = nameof(none);
    internal const string group = nameof(group);
    internal const string password = nameof(password);
    internal const string command = nameof(command);
    internal const string status = nameof(status);
    internal const string error = nameof(error);
    internal const string time = nameof(time);
    internal const string terse = nameof(terse);
    internal const string sift = nameof(sift);
    internal const string take = nameof(take);
    internal const string skip = nameof(skip);
    internal const string each = nameof(each);
    internal const string match = nameof(match);
    internal const string count = nameof(count);
    /// <summary>
    /// Unlike its neighbours, this value begins with a capital R; a lowercase "resident" does not
    /// equal it under ordinal comparison, and nameof(resident) would have produced exactly that
    /// lowercase form.
    /// </summary>
    internal const string resident = "Resident";
    internal const string inventory = nameof(inventory);
    internal const string friendship = nameof(friendship);
    internal const string notify = nameof(notify);
    internal const string notifications = nameof(notifications);
    internal const string tag = nameof(tag);
    internal const string URL = nameof(URL);
    internal const string set = nameof(set);
    internal const string install = nameof(install);
    internal const string uninstall = nameof(uninstall);
    internal const string add = nameof(add);
    internal const string type = nameof(type);
    internal const string index = nameof(index);
    internal const string remove = nameof(remove);
    internal const string list = nameof(list);
    internal const string afterburn = nameof(afterburn);
    internal const string success = nameof(success);
    internal const string @true = "True";
    internal const string @false = "False";
    internal const string rights = nameof(rights);
    internal const string online = nameof(online);
    internal const string offline = nameof(offline);
    internal const string update = nameof(update);
    internal const string membership = nameof(membership);
    internal const string RLV = nameof(RLV);
    internal const string preload = nameof(preload);
    internal const string balance = nameof(balance);
    internal const string economy = nameof(economy);
    internal const string description = nameof(description);
    internal const string committed = nameof(committed);
    internal const string credit = nameof(credit);
    internal const string amount = nameof(amount);
    internal const string target = nameof(target);
    internal const string source = nameof(source);
    internal const string transaction = nameof(transaction);
    internal const string heartbeat = nameof(heartbeat);
    internal const string uptime = nameof(uptime);
    internal const string RAM = nameof(RAM);
    internal const string CPU = nameof(CPU);
    internal const string flags = nameof(flags);
    internal const string tracker = nameof(tracker);
    internal const string crossing = nameof(crossing);
    internal const string @new = nameof(@new);
    internal const string old = nameof(old);
    internal const string crossed = nameof(crossed);
    internal const string changed = nameof(changed);
    internal const string effect = nameof(effect);
    internal const string duration = nameof(duration);
    internal const string generic = nameof(generic);
    internal const string point = nameof(point);
    internal const string look = nameof(look);
    internal const string sit = nameof(sit);
    internal const string sound = nameof(sound);
    internal const string gain = nameof(gain);
    internal const string parent = nameof(parent);
    internal const string attached = nameof(attached);
    internal const string trigger = nameof(trigger);
    /// <summary>
    /// nameof(objectIM) would keep the capitals of IM, so the literal spells the whole value in
    /// lowercase as "objectim".
    /// </summary>
    internal const string objectIM = "objectim";
    internal const string store = nameof(store);
    internal const string added = nameof(added);
    internal const string removed = nameof(removed);
    internal const string updated = nameof(updated);
    internal const string database = nameof(database);
    internal const string SQL = nameof(SQL);
    internal const string appear = nameof(appear);
    internal const string vanish = nameof(vanish);
    internal const string primitives = nameof(primitives);
    internal const string avatars = nameof(avatars);
    internal const string outfit = nameof(outfit);
    internal const string creator = nameof(creator);
    internal const string replace = nameof(replace);
    internal const string slot = nameof(slot);
    internal const string appearance = nameof(appearance);
    internal const string COF = nameof(COF);
    internal const string sphere = nameof(sphere);
    internal const string beam = nameof(beam);
    internal const string direction = nameof(direction);
    internal const string accept = nameof(accept);
    internal const string decline = nameof(decline);
    internal const string reply = nameof(reply);
    internal const string offer = nameof(offer);
    internal const string received = nameof(received);
    internal const string offered = nameof(offered);
    internal const string statistics = nameof(statistics);
    internal const string scripts = nameof(scripts);
    internal const string colliders = nameof(colliders);
    internal const string activate = nameof(activate);
    internal const string grooming = nameof(grooming);
    /// <summary>
    /// Compound literals like this one join their words with no separator and no capitals, so
    /// "addClassified" or "add_classified" would be different strings from "addclassified".
    /// </summary>
    internal const string addClassified = "addclassified";
    internal const string price = nameof(price);
    internal const string renew = nameof(renew);
    internal const string interact = nameof(interact);
    internal const string addEvent = "addevent";
    internal const string secret = nameof(secret);
    internal const string date = nameof(date);
    internal const string location = nameof(location);
    internal const string category = nameof(category);
    /// <summary>
    /// This value and removeConfigurationGroup further down share the suffix "configurationgroup"
    /// but are independent literals; changing the spelling of one leaves the other untouched.
    /// </summary>
    internal const string addConfigurationGroup = "addconfigurationgroup";
    internal const string system = nameof(system);
    internal const string addPick = "addpick";
    internal const string top = nameof(top);
    internal const string role = nameof(role);
    /// <summary>
    /// Its batch counterpart batchAddToRole is defined much further down as its own literal;
    /// editing this value does not change that one, so the two must be kept in step by hand.
    /// </summary>
    internal const string addToRole = "addtorole";
    internal const string agentAccess = "agentaccess";
    internal const string get = nameof(get);
    internal const string access = nameof(access);
    internal const string AI = nameof(AI);
    /// <summary>
    /// getMapAvatarPositions further down contains this value after its "getmap" prefix; an
    /// EndsWith or Contains test on "avatarpositions" would match both.
    /// </summary>
    internal const string getAvatarPositions = "getavatarpositions";
    internal const string parcel = nameof(parcel);
    internal const string talk = nameof(talk);
    internal const string process = nameof(process);
    internal const string enable = nameof(enable);
    internal const string disable = nameof(disable);
    internal const string tell = nameof(tell);
    internal const string avatar = nameof(avatar);
    internal const string estate = nameof(estate);
    internal const string redirChat = "redirchat";
    /// <summary>
    /// getMembersOnline and getMembersOffline further down begin with this value, so a prefix test
    /// on "getmembers" matches all three; only exact comparison tells them apart.
    /// </summary>
    internal const string getMembers = "getmembers";
    internal const string getMemberRoles = "getmemberroles";
    internal const string getRegionData = "getregiondata";
    internal const string getEstateList = "getestatelist";
    internal const string ban = nameof(ban);
    internal const string manager = nameof(manager);
    internal const string user = nameof(user);
    internal const string land = nameof(land);
    internal const string getRegionTop = "getregiontop";
    internal const string getObjectsData = "getobjectsdata";
    internal const string range = nameof(range);
    internal const string world = nameof(world);
    /// <summary>
    /// This value and getParcelObjectsResourceDetailData further down differ by one s after object,
    /// "getparcelobjectresourcedetaildata" versus "getparcelobjectsresourcedetaildata", so the two
    /// identifiers must not be swapped.
    /// </summary>
    internal const string getParcelObjectResourceDetailData = "getparcelobjectresourcedetaildata";
    internal const string memory = nameof(memory);
    internal const string getLandResourcesInfo = "getlandresourcesinfo";
    internal const string goHome = "gohome";
    internal const string movement = nameof(movement);
    internal const string move = nameof(move);
    internal const string deanimate = nameof(deanimate);
    internal const string getRoles = "getroles";
    /// <summary>
    /// "getrolesmembers" differs from the getRoleMembers value further down only by the s after
    /// role; both exist as separate values.
    /// </summary>
    internal const string getRolesMembers = "getrolesmembers";
    /// <summary>
    /// getGroupMembersData on the next line differs from this value only by the s after member.
    /// </summary>
    internal const string getGroupMemberData = "getgroupmemberdata";
    internal const string getGroupMembersData = "getgroupmembersdata";
    internal const string getObjectData = "getobjectdata";
    internal const string send = nameof(send);
    internal const string history = nameof(history);
    internal const string folder = nameof(folder);
    internal const string expire = nameof(expire);
    internal const string verify = nameof(verify);
    internal const string soft = nameof(soft);
    internal const string removeItem = "removeitem";
    internal const string toggleParcelFlags = "toggleparcelflags";
    internal const string demote = nameof(demote);
    internal const string eject = nameof(eject);
    /// <summary>
    /// Equals "batch" plus the eject value, "batch" + "eject" giving "batcheject".
    /// </summary>
    internal const string batchEject = "batcheject";
    internal const string give = nameof(give);
    internal const string @object = nameof(@object);
    internal const string createNotecard = "createnotecard";
    internal const string temporary = nameof(temporary);
    internal const string file = nameof(file);
    internal const string text = nameof(text);
    internal const string path = nameof(path);
    /// <summary>
    /// The six replyTo literals share the prefix "replyto" followed by a lowercase rest; nameof
    /// would have kept capitals such as those in replyToGroupInvite.
    /// </summary>
    internal const string replyToFriendshipRequest = "replytofriendshiprequest";
    internal const string ignore = nameof(ignore);
    internal const string purge = nameof(purge);
    internal const string replyToGroupInvite = "replytogroupinvite";
    internal const string replyToInventoryOffer = "replytoinventoryoffer";
    internal const string replyToScriptDialog = "replytoscriptdialog";
    internal const string replyToScriptPermissionRequest = "replytoscriptpermissionrequest";
    internal const string replyToTeleportLure = "replytoteleportlure";
    /// <summary>
    /// This constant and turnTo further down both hold "turnto", one through nameof of an
    /// all-lowercase identifier and one through a literal; renaming this identifier alone would
    /// change only this value.
    /// </summary>
    internal const string turnto = nameof(turnto);
    internal const string @global = nameof(@global);
    internal const string landmark = nameof(landmark);
    internal const string offset = nameof(offset);
    internal const string fly = nameof(fly);
    internal const string stand = nameof(stand);
    internal const string touch = nameof(touch);
    internal const string texture = nameof(texture);
    internal const string surface = nameof(surface);
    internal const string face = nameof(face);
    internal const string normal = nameof(normal);
    internal const string binormal = nameof(binormal);
    internal const string grab = nameof(grab);
    internal const string nudge = nameof(nudge);
    internal const string back = nameof(back);
    internal const string forward = nameof(forward);
    internal const string left = nameof(left);
    internal const string right = nameof(right);
    internal const string up = nameof(up);
    internal const string down = nameof(down);
    internal const string pay = nameof(pay);
    internal const string relax = nameof(relax);
    internal const string ping = nameof(ping);
    internal const string pong = nameof(pong);
    internal const string rebake = nameof(rebake);
    internal const string radians = nameof(radians);
    internal const string turn = nameof(turn);
    /// <summary>
    /// Holds the same text as turnto above, so either identifier yields "turnto"; a switch cannot
    /// use both as case labels, and turn, turnLeft and turnRight are distinct values that share its
    /// prefix.
    /// </summary>
    internal const string turnTo = "turnto";
    internal const string changeAppearance = "changeappearance";
    internal const string detach = nameof(detach);
    internal const string unwear = nameof(unwear);
    internal const string attach = nameof(attach);
    internal const string wear = nameof(wear);
    internal const string getMovementData = "getmovementdata";
    internal const string autopilot = nameof(autopilot);
    internal const string getSelfData = "getselfdata";
    internal const string unban = nameof(unban);
    internal const string busy = nameof(busy);
    internal const string download = nameof(download);
    internal const string format = nameof(format);
    internal const string wav = nameof(wav);
    internal const string flyTo = "flyto";
    internal const string vicinity = nameof(vicinity);
    internal const string affinity = nameof(affinity);
    /// <summary>
    /// getCurrentGroupsData further down extends this value with "data", so a prefix test on
    /// "getcurrentgroups" matches both.
    /// </summary>
    internal const string getCurrentGroups = "getcurrentgroups";
    internal const string emptyTrash = "emptytrash";
    /// <summary>
    /// Literal lowercase of the identifier; batchGroupKeyToName further down mirrors it with group
    /// in place of avatar.
    /// </summary>
    internal const string batchAvatarKeyToName = "batchavatarkeytoname";
    internal const string batchAvatarNameToKey = "batchavatarnametokey";
    /// <summary>
    /// getProfilesData and batchGetProfileData further down are two more values built on this one;
    /// "batch" + "getprofiledata" gives batchGetProfileData's value exactly, while getProfilesData
    /// adds an s after profile.
    /// </summary>
    internal const string getProfileData = "getprofiledata";
    internal const string avatarGroup = "avatargroup";
    internal const string powers = nameof(powers);
    internal const string title = nameof(title);
    internal const string visible = nameof(visible);
    internal const string particles = nameof(particles);
    internal const string getParticleSystem = "getparticlesystem";
    internal const string directorySearch = "directorysearch";
    internal const string directory = nameof(directory);
    internal const string @event = nameof(@event);
    internal const string people = nameof(people);
    internal const string place = nameof(place);
    internal const string classified = nameof(classified);
    /// <summary>
    /// The parcel literals from here on each start with "parcel", so the parcel value itself is a
    /// prefix of all of them.
    /// </summary>
    internal const string parcelEject = "parceleject";
    internal const string parcelDeed = "parceldeed";
    internal const string parcelFreeze = "parcelfreeze";
    internal const string freeze = nameof(freeze);
    internal const string parcelDivide = "parceldivide";
    internal const string southwest = nameof(southwest);
    internal const string northeast = nameof(northeast);
    internal const string parcelJoin = "parceljoin";
    internal const string parcelBuy = "parcelbuy";
    internal const string forGroup = "forgroup";
    internal const string removeContribution = "removecontribution";
    internal const string parcelReclaim = "parcelreclaim";
    internal const string parcelRelease = "parcelrelease";
    internal const string coarse = nameof(coarse);
    internal const string getEstateCovenant = "getestatecovenant";
    internal const string setEstateCovenant = "setestatecovenant";
    internal const string run = nameof(run);
    internal const string restartRegion = "restartregion";
    internal const string delay = nameof(delay);
    internal const string restart = nameof(restart);
    internal const string cancel = nameof(cancel);
    internal const string readFile = "readfile";
    internal const string writeFile = "writefile";
    internal const string append = nameof(append);
    internal const string create = nameof(create);
    internal const string terraform = nameof(terraform);
    internal const string altitude = nameof(altitude);
    internal const string width = nameof(width);
    internal const string height = nameof(height);
    internal const string terrain = nameof(terrain);
    internal const string shoot = nameof(shoot);
    internal const string rez = nameof(rez);
    internal const string primitiveBuy = "primitivebuy";
    internal const string estateTeleportUsersHome = "estateteleportusershome";
    internal const string displayName = "displayname";
    internal const string getTerrainHeight = "getterrainheight";
    /// <summary>
    /// recompileScript further down ends with this value, "recompilescript" containing
    /// "compilescript", so a Contains or EndsWith test on this value also matches that one.
    /// </summary>
    internal const string compileScript = "compilescript";
    internal const string mono = nameof(mono);
    internal const string createGrass = "creategrass";
    internal const string scale = nameof(scale);
    internal const string createTree = "createtree";
    internal const string createRole = "createrole";
    internal const string createLandmark = "createlandmark";
    internal const string createGroup = "creategroup";
    internal const string createPrimitive = "createprimitive";
    internal const string getPrimitiveTextureData = "getprimitivetexturedata";
    internal const string getParcelList = "getparcellist";
    internal const string getParcelInfoData = "getparcelinfodata";
    internal const string getParcelData = "getparceldata";
    /// <summary>
    /// See getParcelObjectResourceDetailData above; this value has the extra s after object.
    /// </summary>
    internal const string getParcelObjectsResourceDetailData = "getparcelobjectsresourcedetaildata";
    internal const string getObjectMediaData = "getobjectmediadata";
    internal const string getGridRegionData = "getgridregiondata";
    internal const string getGridLiveDataFeedData = "getgridlivedatafeeddata";
    internal const string lindex = nameof(lindex);
    internal const string wearables = nameof(wearables);
    internal const string UUID = nameof(UUID);
    internal const string upload = nameof(upload);
    internal const string updateScript = "updatescript";
    internal const string updatePrimitiveInventory = "updateprimitiveinventory";
    internal const string updateNotecard = "updatenotecard";
    internal const string scriptReset = "scriptreset";
    internal const string all = nameof(all);
    /// <summary>
    /// These five attach values nest as prefixes, attachall within attachallover within
    /// attachalloverorreplace, and attachover within attachoverorreplace, so only exact comparison
    /// distinguishes them.
    /// </summary>
    internal const string attachAll = "attachall";
    internal const string attachAllOver = "attachallover";
    internal const string attachAllOverOrReplace = "attachalloverorreplace";
    internal const string attachOver = "attachover";
    internal const string attachOverOrReplace = "attachoverorreplace";
    internal const string clear = nameof(clear);
    /// <summary>
    /// detachAll and detachMe both begin with the detach value defined earlier, so a prefix test on
    /// "detach" matches all three.
    /// </summary>
    internal const string detachAll = "detachall";
    internal const string detachMe = "detachme";
    /// <summary>
    /// findFolders further down adds only a trailing s to this value.
    /// </summary>
    internal const string findFolder = "findfolder";
    internal const string getAttach = "getattach";
    internal const string getBlackList = "getblacklist";
    internal const string getGroup = "getgroup";
    /// <summary>
    /// "getinvworn" on the next line begins with this value, so the two differ only by the "worn"
    /// suffix.
    /// </summary>
    internal const string getInv = "getinv";
    internal const string getInvWorn = "getinvworn";
    internal const string getOutfit = "getoutfit";
    /// <summary>
    /// getPathNew further down begins with this value, so "getpath" is a prefix of "getpathnew".
    /// </summary>
    internal const string getPath = "getpath";
    internal const string leave = nameof(leave);
    internal const string jump = nameof(jump);
    internal const string getPathNew = "getpathnew";
    internal const string getSitId = "getsitid";
    /// <summary>
    /// getStatusAll on the next line begins with this value, so a prefix test on "getstatus"
    /// accepts both.
    /// </summary>
    internal const string getStatus = "getstatus";
    internal const string getStatusAll = "getstatusall";
    internal const string remAttach = "remattach";
    internal const string remOutfit = "remoutfit";
    internal const string setGroup = "setgroup";
    internal const string setRot = "setrot";
    internal const string tpTo = "tpto";
    internal const string unsit = nameof(unsit);
    /// <summary>
    /// "versionnew", "versionnum" and "versionnumbl" all begin with the version value, and
    /// "versionnum" is itself a prefix of "versionnumbl", so only exact comparison separates the
    /// four.
    /// </summary>
    internal const string versionNew = "versionnew";
    internal const string versionNum = "versionnum";
    internal const string versionNumBl = "versionnumbl";
    internal const string derez = nameof(derez);
    internal const string batchDerez = "batchderez";
    internal const string softBan = "softban";
    internal const string schedule = nameof(schedule);
    internal const string note = nameof(note);
    internal const string getBalance = "getbalance";
    internal const string getInventoryData = "getinventorydata";
    internal const string configuration = nameof(configuration);
    internal const string read = nameof(read);
    internal const string write = nameof(write);
    internal const string batchInvite = "batchinvite";
    internal const string batchLure = "batchlure";
    internal const string mute = nameof(mute);
    internal const string unmute = nameof(unmute);
    /// <summary>
    /// "batch" + "setparcellist" gives exactly the value of batchSetParcelList on the next line.
    /// </summary>
    internal const string setParcelList = "setparcellist";
    internal const string batchSetParcelList = "batchsetparcellist";
    internal const string batchGive = "batchgive";
    internal const string batchMute = "batchmute";
    internal const string mutes = nameof(mutes);
    /// <summary>
    /// "batch" + "setinventorydata" gives exactly the value of batchSetInventoryData on the next
    /// line.
    /// </summary>
    internal const string setInventoryData = "setinventorydata";
    internal const string batchSetInventoryData = "batchsetinventorydata";
    internal const string copyNotecardAsset = "copynotecardasset";
    internal const string crouch = nameof(crouch);
    internal const string deactivate = nameof(deactivate);
    internal const string getAccountHistoryData = "getaccounthistorydata";
    internal const string getAccountTransactionsData = "getaccounttransactionsdata";
    internal const string deleteEvent = "deleteevent";
    internal const string getEventFormData = "geteventformdata";
    internal const string modifyEvent = "modifyevent";
    /// <summary>
    /// getAvatarsData further down differs from this value only by the s after avatar.
    /// </summary>
    internal const string getAvatarData = "getavatardata";
    internal const string click = nameof(click);
    internal const string away = nameof(away);
    internal const string batchGetProfileData = "batchgetprofiledata";
    internal const string changePrimitiveLink = "changeprimitivelink";
    internal const string link = nameof(link);
    internal const string delink = nameof(delink);
    internal const string restructure = nameof(restructure);
    internal const string deleteClassified = "deleteclassified";
    internal const string deleteFromRole = "deletefromrole";
    internal const string deleteRole = "deleterole";
    internal const string deletePick = "deletepick";
    internal const string divorce = nameof(divorce);
    internal const string marry = nameof(marry);
    internal const string propose = nameof(propose);
    internal const string revoke = nameof(revoke);
    internal const string reject = nameof(reject);
    internal const string mapFriend = "mapfriend";
    internal const string objectDeed = "objectdeed";
    internal const string execute = nameof(execute);
    internal const string shell = nameof(shell);
    internal const string window = nameof(window);
    internal const string parameter = nameof(parameter);
    internal const string getAnimations = "getanimations";
    internal const string getAttachments = "getattachments";
    internal const string getCameraData = "getcameradata";
    internal const string getConnectedRegions = "getconnectedregions";
    internal const string getEstateInfoData = "getestateinfodata";
    internal const string getFriendsList = "getfriendslist";
    internal const string getGroupData = "getgroupdata";
    internal const string getGroupsData = "getgroupsdata";
    internal const string getInventoryOffers = "getinventoryoffers";
    internal const string getInventoryPath = "getinventorypath";
    internal const string pattern = nameof(pattern);
    internal const string getMapAvatarPositions = "getmapavatarpositions";
    internal const string getMembersOnline = "getmembersonline";
    internal const string getNetworkData = "getnetworkdata";
    internal const string getCurrentGroupsData = "getcurrentgroupsdata";
    internal const string getFriendData = "getfrienddata";
    internal const string getFriendshipRequests = "getfriendshiprequests";
    internal const string getGroupInvites = "getgroupinvites";
    internal const string fee = nameof(fee);
    internal const string getGroupAccountSummaryData = "getgroupaccountsummarydata";
    internal const string days = nameof(days);
    internal const string interval = nameof(interval);
    internal const string removeConfigurationGroup = "removeconfigurationgroup";
    internal const string terminateFriendship = "terminatefriendship";
    /// <summary>
    /// Compare getRolesMembers near the top; this value has no s after role.
    /// </summary>
    internal const string getRoleMembers = "getrolemembers";
    internal const string getRolePowers = "getrolepowers";
    internal const string setEstateList = "setestatelist";
    internal const string getMutes = "getmutes";
    internal const string getRegionParcelsBoundingBox = "getregionparcelsboundingbox";
    internal const string getRegionTerrainHeights = "getregionterrainheights";
    internal const string getRegionTerrainTextures = "getregionterraintextures";
    internal const string getRemoteParcelInfoData = "getremoteparcelinfodata";
    internal const string getWearables = "getwearables";
    internal const string getTitles = "gettitles";
    internal const string getScriptDialogs = "getscriptdialogs";
    internal const string getScriptPermissionRequests = "getscriptpermissionrequests";
    internal const string getScriptRunning = "getscriptrunning";
    internal const string trashItem = "trashitem";
    internal const string startProposal = "startproposal";
    internal const string majority = nameof(majority);
    internal const string quorum = nameof(quorum);
    internal const string renameItem = "renameitem";
    internal const string playSound = "playsound";
    internal const string playGesture = "playgesture";
    internal const string getAssetData = "getassetdata";
    internal const string join = nameof(join);
    internal const string getTeleportLures = "getteleportlures";
    internal const string searchInventory = "searchinventory";
    internal const string getObjectPermissions = "getobjectpermissions";
    internal const string grantFriendRights = "grantfriendrights";
    internal const string offerFriendship = "offerfriendship";
    internal const string setHome = "sethome";
    internal const string moderate = nameof(moderate);
    internal const string silence = nameof(silence);
    internal const string voice = nameof(voice);
    internal const string exportXML = "exportxml";
    internal const string importXML = "importxml";
    internal const string zip = nameof(zip);
    internal const string XML = nameof(XML);
    internal const string cache = nameof(cache);
    internal const string returnPrimitives = "returnprimitives";
    internal const string getViewerEffects = "getviewereffects";
    internal const string color = nameof(color);
    internal const string alpha = nameof(alpha);
    internal const string termination = nameof(termination);
    internal const string deleteViewerEffect = "deleteviewereffect";
    internal const string setViewerEffect = "setviewereffect";
    internal const string setScriptRunning = "setscriptrunning";
    internal const string getPrimitiveBodyTypes = "getprimitivebodytypes";
    internal const string getPrimitiveData = "getprimitivedata";
    internal const string getPrimitiveFlexibleData = "getprimitiveflexibledata";
    internal const string getPrimitiveInventory = "getprimitiveinventory";
    internal const string getPrimitiveInventoryData = "getprimitiveinventorydata";
    internal const string getPrimitiveLightData = "getprimitivelightdata";
    internal const string getPrimitiveOwners = "getprimitiveowners";
    internal const string getPrimitivePayPrices = "getprimitivepayprices";
    internal const string getPrimitivePhysicsData = "getprimitivephysicsdata";
    internal const string getPrimitivePropertiesData = "getprimitivepropertiesdata";
    internal const string getPrimitiveSculptData = "getprimitivesculptdata";
    internal const string getPrimitiveShapeData = "getprimitiveshapedata";
    internal const string getAvatarPicks = "getavatarpicks";
    internal const string getAvatarClassifieds = "getavatarclassifieds";
    internal const string getAvatarPickData = "getavatarpickdata";
    internal const string getAvatarClassifiedData = "getavatarclassifieddata";
    internal const string setGroupData = "setgroupdata";
    /// <summary>
    /// The six literals from here to showInList use PascalCase values such as "MembershipFee",
    /// unlike the lowercase values around them; the identifiers are camelCase, so nameof would give
    /// "charter" rather than "Charter", and the literals must stay.
    /// </summary>
    internal const string charter = "Charter";
    internal const string insigniaID = "InsigniaID";
    internal const string allowPublish = "AllowPublish";
    internal const string membershipFee = "MembershipFee";
    internal const string openEnrollment = "OpenEnrollment";
    internal const string showInList = "ShowInList";
    internal const string setMovementData = "setmovementdata";
    internal const string setObjectGroup = "setobjectgroup";
    internal const string batchSetObjectGroup = "batchsetobjectgroup";
    internal const string setObjectMediaData = "setobjectmediadata";
    /// <summary>
    /// This single form ends in "permissions", while batchSetObjectPermission further down ends in
    /// "permission"; "batch" + this value gives "batchsetobjectpermissions", which matches no
    /// constant in the class.
    /// </summary>
    internal const string setObjectPermissions = "setobjectpermissions";
    internal const string setObjectPosition = "setobjectposition";
    internal const string setObjectRotation = "setobjectrotation";
    /// <summary>
    /// "batch" + the setObjectPosition value gives "batchsetobjectposition", without the trailing s
    /// of this value, so the batch text cannot be built from the single one;
    /// batchSetObjectRotations follows the same pattern.
    /// </summary>
    internal const string batchSetObjectPositions = "batchsetobjectpositions";
    internal const string batchSetObjectRotations = "batchsetobjectrotations";
    internal const string setObjectSaleInfo = "setobjectsaleinfo";
    internal const string setObjectScale = "setobjectscale";
    internal const string uniform = nameof(uniform);
    internal const string setParcelData = "setparceldata";
    /// <summary>
    /// Differs from getPrimitiveData earlier only by the s after primitive.
    /// </summary>
    internal const string getPrimitivesData = "getprimitivesdata";
    internal const string getAvatarsData = "getavatarsdata";
    /// <summary>
    /// Differs from getProfileData earlier only by the s after profile.
    /// </summary>
    internal const string getProfilesData = "getprofilesdata";
    internal const string getAvatarGroupData = "getavatargroupdata";
    internal const string getAvatarGroupsData = "getavatargroupsdata";
    /// <summary>
    /// getConferenceMembersData on the next line differs from this value only by the s after
    /// member.
    /// </summary>
    internal const string getConferenceMemberData = "getconferencememberdata";
    internal const string getConferenceMembersData = "getconferencemembersdata";
    internal const string getConfigurationData = "getconfigurationdata";
    internal const string getHeartbeatData = "getheartbeatdata";
    internal const string detail = nameof(detail);
    internal const string setConfigurationData = "setconfigurationdata";
    internal const string listCommands = "listcommands";
    internal const string setPrimitiveDescription = "setprimitivedescription";
    internal const string setPrimitiveFlags = "setprimitiveflags";
    internal const string physics = nameof(physics);
    internal const string phantom = nameof(phantom);
    internal const string shadows = nameof(shadows);
    internal const string density = nameof(density);
    internal const string friction = nameof(friction);
    internal const string restitution = nameof(restitution);
    internal const string gravity = nameof(gravity);
    internal const string setPrimitiveFlexibleData = "setprimitiveflexibledata";
    internal const string setPrimitiveLightData = "setprimitivelightdata";
    internal const string setPrimitiveMaterial = "setprimitivematerial";
    internal const string material = nameof(material);
    internal const string setPrimitiveName = "setprimitivename";
    internal const string batchSetObjectPermission = "batchsetobjectpermission";
    /// <summary>
    /// As with positions, "batch" + the setPrimitiveDescription value gives
    /// "batchsetprimitivedescription", one s short of this value; batchSetPrimitiveNames on the
    /// next line behaves the same.
    /// </summary>
    internal const string batchSetPrimitiveDescriptions = "batchsetprimitivedescriptions";
    internal const string batchSetPrimitiveNames = "batchsetprimitivenames";
    internal const string setPrimitivePosition = "setprimitiveposition";
    internal const string setPrimitiveRotation = "setprimitiverotation";
    /// <summary>
    /// Plural like the other batch positions and rotations values, so "batch" +
    /// "setprimitiveposition" does not produce it.
    /// </summary>
    internal const string batchSetPrimitivePositions = "batchsetprimitivepositions";
    internal const string batchSetPrimitiveRotations = "batchsetprimitiverotations";
    internal const string setPrimitiveScale = "setprimitivescale";
    internal const string setPrimitiveSculptData = "setprimitivesculptdata";
    internal const string setPrimitiveShapeData = "setprimitiveshapedata";
    internal const string setPrimitiveTextureData = "setprimitivetexturedata";
    internal const string @default = nameof(@default);
    internal const string setProfileData = "setprofiledata";
    internal const string setRegionDebug = "setregiondebug";
    internal const string collisions = nameof(collisions);
    internal const string setRegionInfo = "setregioninfo";
    internal const string damage = nameof(damage);
    internal const string resell = nameof(resell);
    internal const string push = nameof(push);
    internal const string limit = nameof(limit);
    internal const string bonus = nameof(bonus);
    internal const string mature = nameof(mature);
    internal const string setRegionTerrainHeights = "setregionterrainheights";
    internal const string setRegionTerrainTextures = "setregionterraintextures";
    internal const string setRegionTerrainVariables = "setregionterrainvariables";
    /// <summary>
    /// Each literal from waterHeight to sunPosition lowercases a camelCase identifier, for example
    /// "terrainraiselimit" for terrainRaiseLimit; nameof would have kept the inner capitals.
    /// </summary>
    internal const string waterHeight = "waterheight";
    internal const string terrainRaiseLimit = "terrainraiselimit";
    internal const string terrainLowerLimit = "terrainlowerlimit";
    internal const string useEstateSun = "useestatesun";
    internal const string fixedSun = "fixedsun";
    internal const string sunPosition = "sunposition";
    internal const string setRolePowers = "setrolepowers";
    internal const string setCameraData = "setcameradata";
    internal const string agentData = "agentdata";
    internal const string home = nameof(home);
    internal const string last = nameof(last);
    internal const string MQTT = nameof(MQTT);
    internal const string CAPS = nameof(CAPS);
    internal const string publish = nameof(publish);
    internal const string subscribe = nameof(subscribe);
    internal const string host = nameof(host);
    internal const string port = nameof(port);
    internal const string topic = nameof(topic);
    internal const string payload = nameof(payload);
    internal const string retain = nameof(retain);
    /// <summary>
    /// The identifier starts lowercase but the value is "QoS", with capitals at both ends;
    /// nameof(qoS) would give "qoS", a different string under ordinal comparison.
    /// </summary>
    internal const string qoS = "QoS";
    internal const string username = nameof(username);
    internal const string bridge = nameof(bridge);
    internal const string unsubscribe = nameof(unsubscribe);
    internal const string hover = nameof(hover);
    /// <summary>
    /// The value is uppercase "HTTP" while post, delete and put below come from lowercase
    /// identifiers, so those three values are lowercase.
    /// </summary>
    internal const string HTTP = nameof(HTTP);
    internal const string post = nameof(post);
    internal const string delete = nameof(delete);
    internal const string put = nameof(put);
    internal const string getObjectLink = "getobjectlink";
    internal const string getRegionParcelLocations = "getregionparcellocations";
    internal const string map = nameof(map);
    internal const string logs = nameof(logs);
    internal const string search = nameof(search);
    internal const string from = nameof(from);
    internal const string to = nameof(to);
    internal const string batchAnimation = "batchanimation";
    internal const string estateList = "estatelist";
    internal const string created = nameof(created);
    internal const string parcelMap = "parcelmap";
    internal const string setPrimitiveInventoryData = "setprimitiveinventorydata";
    internal const string response = nameof(response);
    internal const string request = nameof(request);
    /// <summary>
    /// A literal is needed because nameof(xPath) would keep the lowercase x; the value "XPath"
    /// starts with a capital, matching the mixed-case style of jsonPath.
    /// </summary>
    internal const string xPath = "XPath";
    internal const string batchUpdatePrimitiveInventory = "batchupdateprimitiveinventory";
    internal const string distinct = nameof(distinct);
    internal const string MD5 = nameof(MD5);
    internal const string SHA1 = nameof(SHA1);
    /// <summary>
    /// "Permute" and "Reverse" are PascalCase values for lowercase identifiers, so replacing either
    /// literal with nameof would change the text to lowercase.
    /// </summary>
    internal const string permute = "Permute";
    internal const string reverse = "Reverse";
    internal const string level = nameof(level);
    /// <summary>
    /// "batch" + the addToRole value gives exactly "batchaddtorole", and batchDeleteFromRole on the
    /// next line likewise extends the deleteFromRole value.
    /// </summary>
    internal const string batchAddToRole = "batchaddtorole";
    internal const string batchDeleteFromRole = "batchdeletefromrole";
    internal const string wind = nameof(wind);
    internal const string area = nameof(area);
    internal const string timeout = nameof(timeout);
    /// <summary>
    /// async is a contextual keyword, so it needs no @ to serve as an identifier here, and
    /// nameof(async) is simply "async".
    /// </summary>
    internal const string async = nameof(async);
    internal const string page = nameof(page);
    internal const string terminate = nameof(terminate);
    internal const string dropObject = "dropobject";
    internal const string batchDropObject = "batchdropobject";
    internal const string attachObject = "attachobject";
    internal const string batchAttachObject = "batchattachobject";
    internal const string avatarAction = "avataraction";
    internal const string velocity = nameof(velocity);
    internal const string getEstateBanList = "getestatebanlist";
    internal const string simulatorPause = "simulatorpause";
    internal const string simulatorResume = "simulatorresume";
    internal const string random = nameof(random);
    internal const string moveTo = "moveto";
    internal const string selection = nameof(selection);
    /// <summary>
    /// "batch" + this value gives exactly the value of batchGetAvatarDisplayName on the next line.
    /// </summary>
    internal const string getAvatarDisplayName = "getavatardisplayname";
    internal const string batchGetAvatarDisplayName = "batchgetavatardisplayname";
    internal const string chatterbox = nameof(chatterbox);
    internal const string shape = nameof(shape);
    internal const string select = nameof(select);
    internal const string getParcelDwell = "getparceldwell";
    internal const string key = nameof(key);
    internal const string value = nameof(value);
    /// <summary>
    /// nameof would keep the capitals Z and O, giving "avatarZOffset"; the literal lowers them to
    /// "avatarzoffset".
    /// </summary>
    internal const string avatarZOffset = "avatarzoffset";
    internal const string JSON = nameof(JSON);
    internal const string WAS = nameof(WAS);
    /// <summary>
    /// "getavatarappearancedata", "getavatarsappearancedata" and "batchgetavatarappearancedata" are
    /// three distinct values; the first two differ only by the s after avatar, and the third is
    /// "batch" plus the first.
    /// </summary>
    internal const string getAvatarAppearanceData = "getavatarappearancedata";
    internal const string getAvatarsAppearanceData = "getavatarsappearancedata";
    internal const string batchGetAvatarAppearanceData = "batchgetavatarappearancedata";
    internal const string getGroupLandInfoData = "getgrouplandinfodata";
    internal const string exclude = nameof(exclude);
    internal const string include = nameof(include);
    /// <summary>
    /// Ends with the compileScript value, so a suffix test on "compilescript" also matches this
    /// one.
    /// </summary>
    internal const string recompileScript = "recompilescript";
    internal const string reset = nameof(reset);
    internal const string getPrimitiveScriptText = "getprimitivescripttext";
    internal const string getMembersOffline = "getmembersoffline";
    internal const string getEventInfoData = "geteventinfodata";
    internal const string directoryQuery = "directoryquery";
    internal const string processOfflineMessages = "processofflinemessages";
    internal const string scriptSensor = "scriptsensor";
    internal const string AO = nameof(AO);
    internal const string walk = nameof(walk);
    /// <summary>
    /// The literals from preJump to flySlow lowercase camelCase identifiers, for example
    /// "crouchwalk" for crouchWalk; several start with a shorter value defined elsewhere, such as
    /// crouch, fly, stand, sit, hover and turn.
    /// </summary>
    internal const string preJump = "prejump";
    internal const string turnLeft = "turnleft";
    internal const string turnRight = "turnright";
    internal const string sitGround = "sitground";
    internal const string hoverUp = "hoverup";
    internal const string hoverDown = "hoverdown";
    internal const string crouchWalk = "crouchwalk";
    internal const string fallDown = "falldown";
    internal const string standUp = "standup";
    internal const string flySlow = "flyslow";
    internal const string names = nameof(names);
    /// <summary>
    /// Literal lowercase of simConnect; the following connecting, connected and disconnected come
    /// from nameof and are already lowercase, with "connected" a suffix of "disconnected".
    /// </summary>
    internal const string simConnect = "simconnect";
    internal const string connecting = nameof(connecting);
    internal const string connected = nameof(connected);
    internal const string reason = nameof(reason);
    internal const string disconnected = nameof(disconnected);
    /// <summary>
    /// This value and getWearablesPath on the next line begin with the getAttachments and
    /// getWearables values defined earlier, adding only "path".
    /// </summary>
    internal const string getAttachmentsPath = "getattachmentspath";
    internal const string getWearablesPath = "getwearablespath";
    internal const string constraint = nameof(constraint);
    internal const string ray = nameof(ray);
    internal const string orientation = nameof(orientation);
    internal const string roll = nameof(roll);
    internal const string pitch = nameof(pitch);
    internal const string yaw = nameof(yaw);
    internal const string camera = nameof(camera);
    internal const string dwell = nameof(dwell);
    internal const string music = nameof(music);
    internal const string drop = nameof(drop);
    /// <summary>
    /// Begins with the walk value, so a prefix test on "walk" matches it too.
    /// </summary>
    internal const string walkTo = "walkto";
    internal const string notification = nameof(notification);
    internal const string groupOperation = "groupoperation";
    internal const string requestLure = "requestlure";
    internal const string getTemporaryAttachments = "gettemporaryattachments";
    /// <summary>
    /// This and batchGroupNameToKey differ in word order, "keytoname" versus "nametokey", not by a
    /// single letter; they mirror the avatar pair batchAvatarKeyToName and batchAvatarNameToKey.
    /// </summary>
    internal const string batchGroupKeyToName = "batchgroupkeytoname";
    internal const string groups = nameof(groups);
    internal const string batchGroupNameToKey = "batchgroupnametokey";
    internal const string findFolders = "findfolders";
    internal const string @namespace = nameof(@namespace);
    internal const string avatarNotes = "avatarnotes";
    internal const string listNotifications = "listnotifications";
    /// <summary>
    /// Equals "batch" plus the notice value.
    /// </summary>
    internal const string batchNotice = "batchnotice";
    internal const string options = nameof(options);
    internal const string follow = nameof(follow);
    /// <summary>
    /// Field order has no effect on any value, so new constants may go anywhere; a new identifier
    /// must be unique in the class, while a repeated value still compiles.
    /// </summary>
    internal const string brush = nameof(brush);
}
