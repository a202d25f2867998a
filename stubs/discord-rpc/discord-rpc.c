/* Stand-in for Discord's native discord-rpc library: it exports the four functions that
   Launcher's DiscordRpc class declares and, instead of passing the Rich Presence to a running
   Discord client, prints what it is given to standard error. Discord's own discord-rpc.dll,
   put beside Launcher.exe instead, is used the same way. */
#include <stdint.h>
#include <stdio.h>

typedef struct DiscordButton
{
    const char* label;
    const char* url;
} DiscordButton;

typedef struct DiscordRichPresence
{
    const char* state;
    const char* details;
    int64_t startTimestamp;
    int64_t endTimestamp;
    const char* largeImageKey;
    const char* largeImageText;
    const char* smallImageKey;
    const char* smallImageText;
    const char* partyId;
    int32_t partySize;
    int32_t partyMax;
    const char* matchSecret;
    const char* joinSecret;
    const char* spectateSecret;
    int32_t instance;
    DiscordButton buttons[2];
} DiscordRichPresence;

static const char* text(const char* s)
{
    return s ? s : "";
}

void Discord_Initialize(const char* applicationId, void* handlers, int32_t autoRegister, const char* optionalSteamId)
{
    fprintf(stderr, "discord-rpc: initialize, application %s\n", text(applicationId));
}

void Discord_UpdatePresence(const DiscordRichPresence* presence)
{
    fprintf(stderr, "discord-rpc: state \"%s\", details \"%s\"\n", text(presence->state), text(presence->details));
    for (int i = 0; i < 2; i++)
    {
        if (presence->buttons[i].label && presence->buttons[i].label[0])
        {
            fprintf(stderr, "discord-rpc: button \"%s\" %s\n", presence->buttons[i].label, text(presence->buttons[i].url));
        }
    }
}

void Discord_Shutdown(void)
{
    fprintf(stderr, "discord-rpc: shutdown\n");
}

void Discord_RunCallbacks(void)
{
}
