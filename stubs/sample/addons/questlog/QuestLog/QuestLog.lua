-- Stand-in add-on: quest log.
print("QuestLog")
