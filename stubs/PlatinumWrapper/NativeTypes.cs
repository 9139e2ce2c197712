// Stand-in for the native UPnP SDK's structs and the wrapper's callback types: the structs are opaque
// except for the fields that the managed library reads; PlatinumWrapper maps each opaque pointer to its object.
using System;

public unsafe struct NPT_String
{
    public sbyte* chars;
}

public struct NPT_TimeStamp
{
    internal long nanoseconds;
}

public struct NPT_HttpUrl
{
    internal NPT_String url;
}

public struct PLT_ProtocolInfo
{
    internal NPT_String text;
}

public struct PLT_ObjectClass
{
    public NPT_String name;
    public NPT_String includeDerived;
}

public struct PLT_PersonRole
{
    public NPT_String name;
    public NPT_String role;
}

/// <summary>
/// This stub keeps one array that is reallocated on every add, plus a count. In Platinum this type
/// is a linked list of roles (NPT_List).
/// </summary>
public unsafe struct PLT_PersonRoles
{
    public PLT_PersonRole* Item;
    internal int count;
}

public struct PLT_PeopleInfo
{
    public PLT_PersonRoles artist;
    public PLT_PersonRoles actor;
    public PLT_PersonRoles author;
    public NPT_String producer;
    public NPT_String director;
    public NPT_String publisher;
    public NPT_String contributor;
}

public struct PLT_DeviceData
{
    public const int SERVICE_START_EVENT_RENEW_TIME = 10;
}

public struct PLT_DeviceDataReference { }
public struct PLT_Service { }
public struct PLT_ActionDesc { }
public struct PLT_ArgumentDesc { }
public struct PLT_ActionReference { }
public struct PLT_StateVariable { }
public struct PLT_StateVariableList { }
public struct PLT_CtrlPoint { }
public struct PLT_CtrlPointDelegate { }
public struct PLT_MediaRenderer { }
public struct PLT_MediaRendererDelegate { }
public struct PLT_MediaServer { }
public struct PLT_MediaServerDelegate { }
public struct PLT_HttpRequestContext { }
public struct NPT_HttpRequest { }
public struct NPT_HttpResponse { }
public struct PLT_AffiliationInfo { }
public struct PLT_Description { }
public struct PLT_RecordedInfo { }
public struct PLT_AlbumArtInfo { }
public struct PLT_ExtraInfo { }
public struct PLT_MiscInfo { }
public struct PLT_MediaItemResource { }

public unsafe delegate int DDeviceAdded(IntPtr controlPoint, PLT_DeviceDataReference* device);
public unsafe delegate int DDeviceRemoved(IntPtr controlPoint, PLT_DeviceDataReference* device);
public unsafe delegate int DActionResponse(IntPtr controlPoint, int res, PLT_ActionReference* action, void* userdata);
public unsafe delegate int DEventNotify(IntPtr controlPoint, PLT_Service* service, PLT_StateVariableList* vars);

public unsafe delegate int DGetCurrentConnectionInfo(IntPtr mediaRenderer, PLT_ActionReference* action);
public unsafe delegate int DGetMute(IntPtr mediaRenderer, PLT_ActionReference* action);
public unsafe delegate int DGetVolume(IntPtr mediaRenderer, PLT_ActionReference* action);
public unsafe delegate int DGetVolumeDBRange(IntPtr mediaRenderer, PLT_ActionReference* action);
public unsafe delegate int DNext(IntPtr mediaRenderer, PLT_ActionReference* action);
public unsafe delegate int DPause(IntPtr mediaRenderer, PLT_ActionReference* action);
public unsafe delegate int DPlay(IntPtr mediaRenderer, PLT_ActionReference* action);
public unsafe delegate int DPrevious(IntPtr mediaRenderer, PLT_ActionReference* action);
public unsafe delegate int DSeek(IntPtr mediaRenderer, PLT_ActionReference* action);
public unsafe delegate int DSetAVTransportURI(IntPtr mediaRenderer, PLT_ActionReference* action);
public unsafe delegate int DSetMute(IntPtr mediaRenderer, PLT_ActionReference* action);
public unsafe delegate int DSetPlayMode(IntPtr mediaRenderer, PLT_ActionReference* action);
public unsafe delegate int DSetVolumeDB(IntPtr mediaRenderer, PLT_ActionReference* action);
public unsafe delegate int DSetVolume(IntPtr mediaRenderer, PLT_ActionReference* action);
public unsafe delegate int DStop(IntPtr mediaRenderer, PLT_ActionReference* action);

public unsafe delegate int DBrowseMetadata(IntPtr mediaServer, PLT_ActionReference* action, sbyte* object_id, sbyte* filter,
    uint starting_index, uint requested_count, sbyte* sort_criteria, PLT_HttpRequestContext* context);
public unsafe delegate int DBrowseDirectChildren(IntPtr mediaServer, PLT_ActionReference* action, sbyte* object_id, sbyte* filter,
    uint starting_index, uint requested_count, sbyte* sort_criteria, PLT_HttpRequestContext* context);
public unsafe delegate int DSearchContainer(IntPtr mediaServer, PLT_ActionReference* action, sbyte* object_id, sbyte* search_criteria,
    sbyte* filter, uint starting_index, uint requested_count, sbyte* sort_criteria, PLT_HttpRequestContext* context);
