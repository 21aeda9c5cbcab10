/* Stand-in for the user32 functions the launcher declares, for Mono on Linux (found through LD_LIBRARY_PATH):
   there is no window-manager drag here, so the drag message is not sent anywhere. */
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *window, unsigned message, void *parameter, void *position) { return 0; }
